using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace IxvaBex
{
    /// <summary>
    /// The program's strings (Resources/Strings.resx) and tray icons (Resources/*.ico, embedded).
    /// </summary>
    public static class ResourceMan
    {
        public enum TrayIconPos
        {
            LeftTop,
            RightTop,
            NoPos
        }

        static readonly string[] IconNames = { "LogoRegularIcon", "OvlNotRunning", "OvlNoCond", "OvlNeedAuth", "OvlGotAuth" };
        static ResourceManager strings;
        static readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>();

        public static void Create()
        {
            Assembly assembly = typeof(ResourceMan).Assembly;
            strings = new ResourceManager("IxvaBex.Strings", assembly);
            foreach (string name in IconNames)
            {
                using (var stream = assembly.GetManifestResourceStream("IxvaBex.Resources." + name + ".ico"))
                    icons[name] = new Icon(stream);
            }
        }

        public static string StringWithName(string name)
        {
            return strings.GetString(name);
        }

        /// <summary>
        /// The logo with the named overlay drawn at half its size in the corner pos names.
        /// </summary>
        public static Icon AdoptedLogoWithOvlWithName(string name, TrayIconPos pos)
        {
            Size size = SystemInformation.SmallIconSize;
            using (Bitmap bitmap = new Icon(icons["LogoRegularIcon"], size).ToBitmap())
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    int half = size.Width / 2;
                    int x = pos == TrayIconPos.RightTop ? size.Width - half : 0;
                    using (Icon overlay = new Icon(icons[name], half, half))
                        g.DrawIcon(overlay, new Rectangle(x, 0, half, half));
                }
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }

        /// <summary>
        /// The named icon at the tray's size; with a corner, the icon is drawn over the logo there.
        /// </summary>
        public static Icon AdoptedTrayIconWithName(string name, TrayIconPos pos)
        {
            if (pos != TrayIconPos.NoPos)
                return AdoptedLogoWithOvlWithName(name, pos);
            return new Icon(icons[name], SystemInformation.SmallIconSize);
        }
    }
}
