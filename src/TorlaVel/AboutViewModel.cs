/*
 * Returns a display string built from the running assembly's major, minor and build numbers,
 * leaving out the revision part.
 */
using System;
using System.Reflection;

namespace TorlaVel
{
    public class AboutViewModel
    {
        public string AlnotixVersion
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return $"Alnotix VR Version {version.Major}.{version.Minor}.{version.Build}";
            }
        }
    }
}
