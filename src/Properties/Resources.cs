/*
 * Lazily builds a single ResourceManager over the assembly's "test19xx.Properties.Resources"
 * resources on the first read of ResourceManager, keeps it in a static field and returns that same
 * instance on later reads.
 */
using System.Resources;

namespace test19xx.Properties
{
    /// <summary>
    /// Ресурсы программы (Resources.resx): список приборов и их таблицы регистров
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("test19xx.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
