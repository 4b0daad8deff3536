namespace EvmeVia.Abstractions
{
    public static class CyvotraCanSupplierExtensions
    {
        /// <summary>
        /// Connects the first adapter (device id 0).
        /// </summary>
        public static bool Connect(this ICyvotraCanSupplier supplier) => supplier.Connect(0);
    }
}
