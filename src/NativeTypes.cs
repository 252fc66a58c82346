using System.Runtime.InteropServices;

// The native types that Module1 names. Their layout belongs to the native host: the module only
// passes pointers to them, except that the first eight bytes of those below with Size = 8 hold a
// GCHandle value that the module allocates, reads, sets and frees.
internal struct db4 { }
internal struct db5 { }
internal struct db7 { }
internal struct dce { }
internal struct dcj { }
internal struct dd0 { }
internal struct dd4 { }
internal struct dd5 { }
internal struct dd6 { }
internal struct dd7 { }
internal struct dd8 { }
internal struct dd9 { }
internal struct ddw { }
internal struct ddx { }
internal struct ddy { }
internal struct ddz { }
internal struct de9 { }
internal struct dea { }
internal struct deb { }
internal struct dec { }
internal struct ded { }
internal struct dee { }
internal struct dei { }
internal struct dej { }
internal struct den { }
internal struct df7 { }
internal struct dfh { }
internal struct dfi { }
internal struct dfk { }
internal struct dft { }
internal struct dgc { }
internal struct dgd { }
internal struct dgp { }
internal struct dgq { }
internal struct dgr { }
internal struct dgs { }
internal struct dgu { }
internal struct dgv { }
internal struct dgz { }
internal struct dhs { }

[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dcm { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dcp { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dcr { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dcs { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dct { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct deg { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct deo { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct deq { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct df0 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct df1 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct df2 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct df3 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct df4 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dge { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dgf { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dgg { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dgi { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dgk { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct dgl { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct NativeHeader8 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct NativeKey8 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct NativeToken8 { }

[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot16 { }

// Kept as GCHandle targets in the dcs and deq slots.
internal class dbs { }
internal class ddk { }

// Whether the native part of the module is started.
internal enum NativeStartupState
{
    NotStarted = 0,
    Started = 1,
}
