/// <summary>
/// Marker class holding two version strings as internal constants, with no methods.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "2.0.7";
    internal const string Costura = "1.4.1.0";
}
