/// <summary>
/// Declares two internal version-string constants; the type has no behavior.
/// </summary>
internal class ProxyOnDemandMgrHelper_ProcessedByFody
{
    internal const string FodyVersion = "6.9.3.0";

    internal const string Costura = "6.2.0";
}
