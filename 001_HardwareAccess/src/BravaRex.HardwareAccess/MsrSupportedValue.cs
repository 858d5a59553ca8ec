namespace BravaRex.HardwareAccess
{
    #region Using Directives


    using BravaRex.Common;

    #endregion

    public class MsrSupportedValue
    {
        #region Public Properties

        //display value for array lists that use numbers for values
        public decimal DisplayValue { get; set; }

        /// <summary>
        /// Raw value to write, kept separate from the decimal shown for display.
        /// </summary>
        public ulong WriteValue { get; set; }
        
        #endregion
    }
}
