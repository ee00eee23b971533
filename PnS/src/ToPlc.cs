/*
 * Defines a two-byte struct, packed without padding, holding Ready and Busy bytes.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ToPlc
{
    public byte Ready;
    public byte Busy;
}
