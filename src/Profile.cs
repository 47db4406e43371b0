/*
 * One serializable config profile, identified only by its name.
 */
using System;

namespace velnoTro
{
    [Serializable()]
    public class Profile
    {
        public string ProfileName = string.Empty;
    }
}
