namespace Lanrora.Install
{
    /// <summary>
    /// Installer services behind Env.InstallUtils.
    /// </summary>
    public interface IInstallUtils
    {
    }

    /// <summary>
    /// Installer services behind Env.Installer.
    /// </summary>
    public interface IInstaller
    {
    }

    /// <summary>
    /// Implements both interfaces, as Env casts one to the other.
    /// </summary>
    public class Installer : IInstallUtils, IInstaller
    {
    }
}
