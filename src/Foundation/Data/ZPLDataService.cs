/*
 * Reads rows of the Printers table over the context's shared connection and maps each row to a
 * Printer. GetPrinters returns every row, or only the row with the given name; GetPrinter takes
 * the first of that filtered list.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorvoZo.Foundation.Data
{
    /// <summary>
    /// Reads printers from the Printers table
    /// </summary>
    public class ZPLDataService
    {
        private readonly ZPLDataContext _context;

        public ZPLDataService(ZPLDataContext context)
        {
            _context = context;
        }

        public List<Printer> GetPrinters(string name = null)
        {
            var printers = new List<Printer>();
            using (var command = _context.Connection.CreateCommand())
            {
                // The WHERE clause and its parameter are added together only when a name is given.
                // Null lists every printer, while an empty string still filters and matches only a
                // row whose Name is empty.
                command.CommandText = "SELECT Name, Address, Port, PrinterType, IsZpl, IsDefault FROM Printers" +
                                      (name == null ? "" : " WHERE Name = $name");
                if (name != null)
                    command.Parameters.AddWithValue("$name", name);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Address and PrinterType may be NULL and come back as null. The provider
                        // reads the stored 0 or 1 of IsZpl and IsDefault as a bool.
                        printers.Add(new Printer
                        {
                            Name = reader.GetString(0),
                            Address = reader.IsDBNull(1) ? null : reader.GetString(1),
                            Port = reader.GetInt32(2),
                            PrinterType = reader.IsDBNull(3) ? null : reader.GetString(3),
                            IsZpl = reader.GetBoolean(4),
                            IsDefault = reader.GetBoolean(5)
                        });
                    }
                }
            }
            return printers;
        }

        public Printer GetPrinter(string name)
        {
            // Name is the primary key, so the filtered list holds at most one row; FirstOrDefault
            // turns an unknown name into null.
            return GetPrinters(name).FirstOrDefault();
        }
    }
}
