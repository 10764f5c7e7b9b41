namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// A fan of an incubation: its position is its speed.
    /// </summary>
    public interface IMTBIncubationFan
    {
    }
}
