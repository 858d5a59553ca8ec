namespace BravaRex.XtuApplication
{
    using BravaRex.Common;

    public static class Program
    {
        public static int Main(string[] args)
        {
            Initialization.Run(typeof(Program).Assembly);
            return 0;
        }
    }
}
