namespace Torrimex.HID
{
    /// <summary>
    /// A kind of HID device to look for, by its USB vendor and product ids.
    /// </summary>
    public class HidDescriptor
    {
        private readonly string mName;
        private readonly int mVendorId;
        private readonly int mProductId;

        public HidDescriptor(string name, int vendorId, int productId)
        {
            mName = name;
            mVendorId = vendorId;
            mProductId = productId;
        }

        public string Name
        {
            get { return mName; }
        }

        public int VendorId
        {
            get { return mVendorId; }
        }

        public int ProductId
        {
            get { return mProductId; }
        }
    }
}
