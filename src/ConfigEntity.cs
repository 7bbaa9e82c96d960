/*
 * Describes a selection of product configuration values. ProdID and ParamID identify the target,
 * and SelConfigs holds ID/value pairs. SelConfigs starts as an empty list so it can be appended to
 * directly. ConfigEntityKeyEx adds a Name to each pair.
 */
using System.Collections.Generic;

namespace Galrarix.Api
{
    public class ConfigEntity
    {
        public string ProdID
        {
            get; set;
        }
        public int ParamID
        {
            get; set;
        }
        public List<ConfigEntityKey> SelConfigs
        {
            get; set;
        } = new List<ConfigEntityKey>();
    }
    public class ConfigEntityKey
    {
        public int ID
        {
            get; set;
        }
        public string Value
        {
            get; set;
        }
    }
    public class ConfigEntityKeyEx : ConfigEntityKey
    {
        public string Name
        {
            get; set;
        }
    }
}
