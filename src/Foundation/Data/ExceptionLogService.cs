namespace DorvoZo.Foundation.Data
{
    /// <summary>
    /// Exception log kept beside the settings; the engine only creates it
    /// </summary>
    public class ExceptionLogService
    {
        private readonly ZPLDataContext _context;

        public ExceptionLogService(ZPLDataContext context)
        {
            _context = context;
        }
    }
}
