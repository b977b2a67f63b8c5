// Stand-in for the remote-control module, which is not rebuilt here: no remote-control session is
// ever open, so CanControl() is always true.
namespace TaxIM.RemoteControl
{
    public class ClientManager
    {
        private static ClientManager instance = new ClientManager();

        public static ClientManager GetInstance
        {
            get { return instance; }
        }

        public bool CanControl()
        {
            return true;
        }
    }
}
