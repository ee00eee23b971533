/*
 * Two-byte struct packed with no padding, so its layout is exactly two consecutive bytes.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FromPlc
{
    public byte Present;
    public byte Status;
}
