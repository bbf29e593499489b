namespace Sellaren.Core.Boards.Pluto6.CabinetControls;

/// <summary>The Windows virtual-key codes of the keys a Pluto 6 cabinet answers to.</summary>
public static class WindowsVirtualKeys
{
    public const int Enter = 0x0D;
    public const int Escape = 0x1B;
    public const int Space = 0x20;
    public const int VK_0 = 0x30;
    public const int VK_1 = 0x31;
    public const int VK_2 = 0x32;
    public const int VK_3 = 0x33;
    public const int A = 0x41;
    public const int C = 0x43;
    public const int NumPad0 = 0x60;
    public const int NumPad1 = 0x61;
    public const int NumPad2 = 0x62;
    public const int NumPad3 = 0x63;
    public const int F3 = 0x72;
    public const int F4 = 0x73;
    public const int F5 = 0x74;
    public const int F6 = 0x75;
    public const int F7 = 0x76;
    public const int F8 = 0x77;
    public const int F9 = 0x78;
    public const int F12 = 0x7B;
    /// <summary>The <c>`</c> key on a UK keyboard.</summary>
    public const int Oem3 = 0xC0;
}
