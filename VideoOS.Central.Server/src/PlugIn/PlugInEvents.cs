/*
 * Adapter for the plug-in callback interface: every call is passed to the PluginManager given at
 * construction, except that DeleteItem adds a fixed third argument PlugIn and Log writes to the
 * server log itself.
 */
using System;

namespace VideoOS.Central.Server.PlugIn
{
	/// <summary>
	/// Forwards plug-in callbacks to the plug-in manager.
	/// </summary>
	internal class PlugInEvents : VideoOS.Central.PlugIn.IPlugInEvents
	{
		private PluginManager _plugInManager;

		/// <summary>
		/// The manager is dereferenced by every callback without a check, so it must not be null.
		/// </summary>
		public PlugInEvents(PluginManager plugInManager)
		{
			_plugInManager = plugInManager;
		}

		public void PlugInEvent(VideoOS.Central.PlugIn.PlugInStateEvent p)
		{
			_plugInManager.PlugInEvent(p);
		}

		public void ConfigurationChangedEvent()
		{
			_plugInManager.NewConfigEvent();
		}

	    public void DefineNewItem(Guid type, string name, Guid id, Guid parent)
	    {
	        _plugInManager.DefineNewItem(type, name, id, parent);
	    }

        public void UpdateItem(Guid parent, Guid id, string name)
        {
            _plugInManager.UpdateItem(parent, id, name);
        }

	    public void DeleteItem(Guid parent, Guid id)
	    {
            _plugInManager.DeleteItem(parent, id, "PlugIn");
        }

        public void SetIconIndex(Guid parent, Guid id, int iconIndex)
        {
            _plugInManager.SetIconIndex(parent, id, iconIndex);
        }

        /// <summary>
        /// Any null argument drops the whole entry and logs one error instead; type ERROR in any
        /// letter case goes to the error log, and every other type is logged as info.
        /// </summary>
        public void Log(string type, string source, string message)
        {
            if (type == null || source == null || message == null)
            {
                VideoOS.Central.Server.Log.Error("Plugin", "Log entry lost due to null parameter");
                return;
            }
            if (type.ToUpper() == "ERROR")
            {
                VideoOS.Central.Server.Log.Error(source, message);
                return;
            }
            VideoOS.Central.Server.Log.Info(source, message);
        }

    }
}
