/*
 * Exposes the current-user, local-machine and classes-root registry roots through IRegistryKey
 * wrappers. Each root property builds its LiveRegistryKey on first read, caches it in a backing
 * field, and returns that same instance afterwards.
 */
namespace Lanrora.Install
{
    using Microsoft.Win32;

    /// <summary>
    /// A Registry class that accesses contents of actual registry.
    /// </summary>
    class LiveRegistry : IRegistry
    {
        #region IRegistry Members

        /// <summary>
        /// Stays null until CurrentUser is first read. Later reads share one wrapper, so disposing
        /// it disposes the wrapped root key for every caller.
        /// </summary>
        LiveRegistryKey _CurrentUser = null;
        public IRegistryKey CurrentUser
        {
            get
            {
                if (_CurrentUser == null)
                    _CurrentUser = new LiveRegistryKey(Registry.CurrentUser);

                return _CurrentUser;
            }
        }

        LiveRegistryKey _LocalMachine = null;
        public IRegistryKey LocalMachine
        {
            get
            {
                if (_LocalMachine == null)
                    _LocalMachine = new LiveRegistryKey(Registry.LocalMachine);

                return _LocalMachine;
            }
        }

        LiveRegistryKey _ClassesRoot = null;
        public IRegistryKey ClassesRoot
        {
            get
            {
                if (_ClassesRoot == null)
                    _ClassesRoot = new LiveRegistryKey(Registry.ClassesRoot);

                return _ClassesRoot;
            }
        }

        #endregion
    }
}
