// Stand-in for the host's licence controller: a server licence with no seats, so a counted
// login is refused. Only a test's own call may set ConcurrentUsersNo.
namespace Licensing
{
    public class LicenseController
    {
        public static LicenseController LicCtrl = new LicenseController();
        public ProductInfo PrdctInfo = new ProductInfo();
    }

    public class ProductInfo
    {
        public int ConcurrentUsersNo = 0;

        public string GetDBServerName() { return "localhost"; }
        public int GetConcurrentUsersNo() { return ConcurrentUsersNo; }
    }
}
