using System;
using System.Windows.Forms;
namespace SelnoLia {
    sealed class TransferShareDialog : Form { public TransferShareDialog(Destination connection, string fileId) { throw new NotImplementedException(); } }
}
