namespace DorvoZo.Foundation.Data
{
    /// <summary>
    /// Reads settings from the Settings table
    /// </summary>
    public class SettingService
    {
        private readonly ZPLDataContext _context;

        public SettingService(ZPLDataContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The setting's value, or defaultValue when it is missing or empty
        /// </summary>
        public string GetSetting(string key, string defaultValue)
        {
            using (var command = _context.Connection.CreateCommand())
            {
                command.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
                command.Parameters.AddWithValue("$key", key);
                string value = command.ExecuteScalar() as string;
                return string.IsNullOrEmpty(value) ? defaultValue : value;
            }
        }
    }
}
