/*
 * Declares the caller-name attribute that Result's message constructor uses.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class CallerMemberNameAttribute : Attribute
    {
        public CallerMemberNameAttribute() { }
    }
}
