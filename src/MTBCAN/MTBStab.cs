namespace MTBCAN
{
    /// <summary>
    /// Command numbers of the CAN29 node items.
    /// </summary>
    public enum eCanNodeItem
    {
        /// <summary>Focus stabilizer</summary>
        MTBStab = 179
    }

    /// <summary>
    /// CAN29 command classes.
    /// </summary>
    public enum eCanClass
    {
        /// <summary>Event of a property</summary>
        MTBPropertyEvent = 7,
        /// <summary>Command finished</summary>
        StandardCommands = 9,
        /// <summary>Read with several answers</summary>
        MTBReadMultipleProperty = 21,
        /// <summary>Read</summary>
        MTBReadProperty = 24,
        /// <summary>Execute with answer</summary>
        MTBExecute = 25,
        /// <summary>Write without answer</summary>
        MTBWriteProperty = 27
    }

    /// <summary>
    /// Sub numbers of the focus stabilizer; a _CIDFlag sub number is the command of the locking client.
    /// </summary>
    public enum eCanMTBStab
    {
        /// <summary>Periodic stabilizing on or off</summary>
        MTBStabOnOff = 1,
        /// <summary>Stabilizer data</summary>
        MTBStabData = 2,
        /// <summary>Find the focus with stabilizer data</summary>
        MTBStabFindFocusWithData = 2,
        /// <summary>Stabilize once</summary>
        MTBStabStep = 3,
        /// <summary>Stabilizing period</summary>
        MTBStabPeriod = 4,
        /// <summary>Start monitoring</summary>
        MTBStabMonitor = 5,
        /// <summary>Stop monitoring</summary>
        MTBStabMonitorStop = 6,
        /// <summary>Stop</summary>
        MTBStabStop = 8,
        /// <summary>Find the focus</summary>
        MTBStabFindFocus = 9,
        /// <summary>Locate mode</summary>
        MTBStabLocateMode = 12,
        /// <summary>Operation mode</summary>
        MTBStabOperationMode = 13,
        /// <summary>Usage of a variable tube lens</summary>
        MTBStabVariableTubelensUsage = 14,
        /// <summary>Usage of the reference mode</summary>
        MTBStabReferenceModeUsage = 15,
        /// <summary>Status</summary>
        MTBStabStatus = 16,
        /// <summary>Locking</summary>
        MTBStabLock = 17,
        /// <summary>Usage of the piezo focus</summary>
        MTBStabPiezoFocusUsage = 18,
        /// <summary>Signal quality</summary>
        MTBStabSignalQuality = 20,
        /// <summary>Suitability of an objective</summary>
        ObjectiveSuitability = 21,
        /// <summary>Periodic stabilizing on or off, locked</summary>
        MTBStabOnOff_CIDFlag = MTBStabOnOff + 128,
        /// <summary>Find the focus with stabilizer data, locked</summary>
        MTBStabFindFocusWithData_CIDFlag = MTBStabFindFocusWithData + 128,
        /// <summary>Stabilize once, locked</summary>
        MTBStabStep_CIDFlag = MTBStabStep + 128,
        /// <summary>Stabilizing period, locked</summary>
        MTBStabPeriod_CIDFlag = MTBStabPeriod + 128,
        /// <summary>Stop, locked</summary>
        MTBStabStop_CIDFlag = MTBStabStop + 128,
        /// <summary>Find the focus, locked</summary>
        MTBStabFindFocus_CIDFlag = MTBStabFindFocus + 128,
        /// <summary>Locate mode, locked</summary>
        MTBStabLocateMode_CIDFlag = MTBStabLocateMode + 128
    }

    /// <summary>
    /// Monitoring states of the focus stabilizer.
    /// </summary>
    public enum eMTBStab
    {
        /// <summary>The node reports events</summary>
        Monitor = 16
    }

    /// <summary>
    /// Status bits of the focus stabilizer.
    /// </summary>
    [System.Flags]
    public enum MTBStabStatusFlags
    {
        /// <summary>Z drive in stabilizing</summary>
        ZSiSE = 1,
        /// <summary>Drive access enabled</summary>
        DAEnabled = 2,
        /// <summary>Ready</summary>
        Ready = 4
    }
}
