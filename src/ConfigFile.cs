/*
 * Holds the settings that are serialized to XML, namely proxy options, an update-check flag and a
 * list of profiles. It also offers name lookup and a way to build a profile name that is not yet
 * used.
 */
using System;
using System.Collections.Generic;

namespace velnoTro
{
    [Serializable()]
    public class ConfigFile
    {
        public bool UseProxy = false;
        public string ConfigVersion = "1.0";
        /// <summary>
        /// XmlSerializer fills this list on load, and it starts empty when a default instance is
        /// built.
        /// </summary>
        public List<Profile> Profiles = new List<Profile>();
        public bool UpdateCheckEnable = true;
        public string ProxyType = "HTTP";
        public string ProxyAddress = string.Empty;
        public int ProxyPort = 8080;

        public ConfigFile()
        {

        }

        /// <summary>
        /// Finds the first profile whose name matches exactly and case-sensitively. It returns null
        /// when there is none.
        /// </summary>
        public Profile GetProfile(string profileName)
        {
            return Profiles.Find(delegate(Profile target)
            {
                return target.ProfileName == profileName;
            });
        }

        /// <summary>
        /// Returns the preferred name if it is free. Otherwise it tries "name(1)", "name(2)" and so
        /// on; if "Home" and "Home(1)" exist, the result is "Home(2)".
        /// </summary>
        public string GetAvailableProfileName(string preferredProfileName)
        {
            string name = preferredProfileName;
            Profile target = GetProfile(preferredProfileName);
            if (target != null)
            {
                if (target.ProfileName == preferredProfileName)
                {
                    string profileName = string.Empty;
                    int num = 1;
                    do
                    {
                        profileName = preferredProfileName + "(" + num.ToString() + ")";
                        target = GetProfile(profileName);
                        num++;
                    } while (target != null && target.ProfileName == profileName);
                    name = profileName;
                }
            }
            return name;
        }
    }
}
