/*
 * Shows a dialog that asks the server for a share link to one file with a POST and lets the user
 * copy it. The request runs on a thread-pool thread once the form is shown, and the result is
 * posted back to the UI thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace SelnoLia {
    sealed class TransferShareDialog : Form {
        readonly TextBox link=new TextBox{ReadOnly=true,AccessibleName="Odkaz ke sdílení"};
        readonly Label state=new Label{Text="Získávám odkaz ze serveru…",AutoSize=true};
        readonly Button copy;
        public TransferShareDialog(Destination connection, string fileId) {
            Text="Sdílet odkaz";Size=new Size(660,250);MinimumSize=new Size(520,230);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);Icon=Ui.Logo;
            string path="/api/files/"+CloudClient.Id(fileId)+"/share";var table=DialogLayout.Create(this);
            copy=Ui.Button("Kopírovat",()=>{Clipboard.SetText(link.Text);state.Text="Odkaz je ve schránce.";});copy.Enabled=false;
            DialogLayout.Row(table,"Odkaz",link,copy);DialogLayout.Row(table,"",state);
            var close=Ui.Button("Zavřít",Close);DialogLayout.Row(table,"",close);CancelButton=close;
            // Starting on Shown rather than in the constructor means the window handle already
            // exists, which BeginInvoke needs.
            Shown+=(_,__)=>ThreadPool.QueueUserWorkItem(delegate{
                string url="",error="";try{url=CloudClient.Text(new CloudClient(connection).Call(path,new{},"POST"),"url");}catch(Exception ex){error=TransferJournal.ErrorText(ex);}
                // If the form has already closed, BeginInvoke can throw InvalidOperationException,
                // which is swallowed here; an empty url keeps Copy disabled.
                try{BeginInvoke((MethodInvoker)delegate{if(IsDisposed)return;link.Text=url;copy.Enabled=url.Length>0;state.Text=url.Length>0?"Kdo má tento odkaz, může soubor otevřít.":"Odkaz nelze získat: "+(error.Length>0?error:"server nevrátil adresu.");});}catch(InvalidOperationException){}
            });
        }
    }
}
