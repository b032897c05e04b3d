/*
 * Exposes color-picker and dialog button captions as static properties, each fetched from Tr.Get
 * by key on every read rather than cached.
 */
namespace Tao.AppResources
{
    public static class Language
    {
        public static string select_color { get { return Tr.Get("SelectColor"); } }
        public static string current_color { get { return Tr.Get("ColorCurrent"); } }
        public static string new_color { get { return Tr.Get("ColorNew"); } }
        public static string cancel { get { return Tr.Get("Cancel"); } }
        public static string ok { get { return Tr.Get("Ok"); } }
    }
}
