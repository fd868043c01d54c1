/*
 * Gives subclasses lazy, cached access to two XML configuration files in one target directory,
 * plus one call that writes back whichever of them was opened. Each property builds its
 * ConfigHelper on first read and returns that same instance afterwards. All edits made through one
 * keeper therefore build up on a single helper per file.
 */
namespace DataQueryService.Installer
{
    public class ConfigKeeper
    {

        private const string DataQueryService_exe_Config = "DataQueryService.exe.config";
        private const string wse3policyCache_config = "wse3policyCache.config";

        private ConfigHelper _brabenoConfig = null;
        private ConfigHelper _policyConfig = null;
        private string _targetPath = "";

        protected ConfigKeeper(string path)
        {
            _targetPath = path;
        }

        protected ConfigHelper BrabenoConfig
        {
            get
            {
                if (_brabenoConfig == null)
                {
                    _brabenoConfig = new ConfigHelper(_targetPath, DataQueryService_exe_Config);
                }
                return _brabenoConfig;
            }
        }

        protected ConfigHelper PolicyConfig
        {
            get
            {
                if (_policyConfig == null)
                {
                    _policyConfig = new ConfigHelper(_targetPath, wse3policyCache_config);
                }
                return _policyConfig;
            }
        }

        /// <summary>
        /// Write is called only on helpers that were created, so a file that no property ever
        /// opened is left untouched, and a keeper that opened neither file writes nothing.
        /// </summary>
        protected void WriteData()
        {
            if (_brabenoConfig != null)
            {
                _brabenoConfig.Write();
            }
            if (_policyConfig != null)
            {
                _policyConfig.Write();
            }
        }
    }
}
