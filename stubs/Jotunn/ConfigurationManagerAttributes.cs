// Stand-in for the modding library (Jotunn): the settings-manager attributes, in the global namespace.
public partial class ConfigurationManagerAttributes {}
public partial class ConfigurationManagerAttributes
{
    // A setting only the host (an admin) sets; passed as a tag of the setting's ConfigDescription.
    public bool IsAdminOnly;
}
