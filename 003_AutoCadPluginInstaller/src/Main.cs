/*
 * Declares an empty Main class with only a parameterless constructor.
 */
using System.Configuration.Install;

namespace AutoCadPluginInstaller
{
    public class Main
    {
        public Main()
        {
        }

        
    }
}
