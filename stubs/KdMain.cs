// Stand-in for KdMain.exe, the ERP main program that part 001 starts when it is done. Not part of
// the product: it starts and ends.
public static class KdMain
{
    public static void Main()
    {
    }
}
