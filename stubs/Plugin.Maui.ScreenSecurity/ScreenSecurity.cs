// Stand-in for Plugin.Maui.ScreenSecurity (not served here): a plain flag; there is no screen to protect here.
namespace Plugin.Maui.ScreenSecurity;

public interface IScreenSecurity
{
    bool IsProtectionEnabled { get; }
    void ActivateScreenSecurityProtection();
    void DeactivateScreenSecurityProtection();
}

public class ScreenSecurity : IScreenSecurity
{
    public static IScreenSecurity Default { get; } = new ScreenSecurity();

    public bool IsProtectionEnabled { get; private set; }

    public void ActivateScreenSecurityProtection() => IsProtectionEnabled = true;

    public void DeactivateScreenSecurityProtection() => IsProtectionEnabled = false;
}
