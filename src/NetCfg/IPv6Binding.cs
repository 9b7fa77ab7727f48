/*
 * Wraps one configuration binding path object, reporting its path token and enabled state and
 * switching it on or off; IPv6Manager creates these inside an open session.
 */
using NetCfg.Interfaces;

namespace NetCfg
{
    class IPv6Binding
    {
        INetCfgBindingPath bindingPath;
        public string TokenPath
        {
            get
            {
                string path;
                bindingPath.GetPathToken(out path);
                return path;
            }
        }

        public bool IsEnabled
        {
            get
            {
                // Enabled if S_OK (0)
                // Disabled if S_FALSE (1)
                return (bindingPath.IsEnabled() == 0);
            }
        }

        public IPv6Binding(INetCfgBindingPath bindingPath)
        {
            this.bindingPath = bindingPath;
        }

        /// <summary>
        /// Passing false disables the path; IPv6Manager then commits the change with Apply.
        /// </summary>
        public void Enable(bool value = true)
        {
            bindingPath.Enable(value);
        }
    }
}
