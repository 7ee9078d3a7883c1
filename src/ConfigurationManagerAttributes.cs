namespace ValGazette;

/// <summary>Tag read by a settings manager; Order sorts the settings, highest first.</summary>
internal sealed class ConfigurationManagerAttributes
{
  public int? Order;
}
