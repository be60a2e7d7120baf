/*
 * Strongly typed access to the images in Resources.resx. The images are blank placeholders.
 */
using System.Drawing;
using System.Resources;

namespace SolteRia.Properties
{
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("SolteRia.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static Bitmap web
        {
            get { return (Bitmap)ResourceManager.GetObject("web"); }
        }

        internal static Bitmap terminal
        {
            get { return (Bitmap)ResourceManager.GetObject("terminal"); }
        }

        internal static Bitmap Flash
        {
            get { return (Bitmap)ResourceManager.GetObject("Flash"); }
        }

        internal static Bitmap copy
        {
            get { return (Bitmap)ResourceManager.GetObject("copy"); }
        }

        internal static Bitmap CopyWithDash
        {
            get { return (Bitmap)ResourceManager.GetObject("CopyWithDash"); }
        }

        internal static Bitmap CopyWithDots
        {
            get { return (Bitmap)ResourceManager.GetObject("CopyWithDots"); }
        }

        internal static Bitmap Edit
        {
            get { return (Bitmap)ResourceManager.GetObject("Edit"); }
        }

        internal static Bitmap Refresh
        {
            get { return (Bitmap)ResourceManager.GetObject("Refresh"); }
        }

        internal static Bitmap Settings
        {
            get { return (Bitmap)ResourceManager.GetObject("Settings"); }
        }

        internal static Bitmap Add
        {
            get { return (Bitmap)ResourceManager.GetObject("Add"); }
        }

        internal static Bitmap Save
        {
            get { return (Bitmap)ResourceManager.GetObject("Save"); }
        }
    }
}
