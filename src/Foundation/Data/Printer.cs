namespace DorvoZo.Foundation.Data
{
    /// <summary>
    /// A printer as stored in the Printers table
    /// </summary>
    public class Printer
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public string PrinterType { get; set; }
        public bool IsZpl { get; set; }
        public bool IsDefault { get; set; }
    }
}
