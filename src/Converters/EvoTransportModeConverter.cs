namespace EvleVia.Converters
{
    /// <summary>
    /// The tracker's transport mode as on (true) or off.
    /// </summary>
    public class EvoTransportModeConverter : EvoTransportNumberToBoolConverter
    {
    }
}
