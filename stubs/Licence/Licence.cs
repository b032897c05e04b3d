// Stand-in for the maker's licence library, which cannot be had here. It holds and verifies no
// licence: the copy is never registered, and every activation is refused as not valid. Its names
// keep the library's style (A, d, D, E).
namespace A
{
    /// <summary>The licence state.</summary>
    public class D
    {
        /// <summary>True for a registered copy; never here.</summary>
        public bool Registered { get; }
    }

    /// <summary>Why an activation was refused; each has a LicErr text of that name.</summary>
    public enum E
    {
        Network,
        Server,
        Failed,
        Code,
        Email,
        Expired,
        Product,
        Invalid,
        Verify,
        Local
    }

    /// <summary>The licence calls.</summary>
    public static class d
    {
        /// <summary>The current licence state.</summary>
        public static D A()
        {
            return new D();
        }

        /// <summary>
        /// Activates the copy with the buyer's name, e-mail and key; false with the Reason when
        /// refused. The stand-in always refuses: the registration code is not valid.
        /// </summary>
        public static bool B(string Name, string Email, string Key, out E Reason)
        {
            Reason = E.Code;
            return false;
        }
    }
}
