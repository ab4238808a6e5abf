using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace SelnoLia{
 /// <summary>
 /// Shows the cloud folder hierarchy as a tree, built once from a file list, and lets the user pick
 /// a folder or create one; the choice is returned in FolderId and FolderName.
 /// </summary>
 internal sealed class CloudFolderDialog:Form{
  readonly CloudClient client;readonly TreeView tree=new TreeView{Dock=DockStyle.Fill,HideSelection=false};public string FolderId,FolderName;
  /// <summary>
  /// The root node's empty Tag stands for the top level, so folders whose parent is "" hang
  /// directly under it.
  /// </summary>
  public CloudFolderDialog(CloudClient api,List<CloudFile> files){client=api;Text="Vyberte složku DravoNiau";Size=new System.Drawing.Size(650,600);StartPosition=FormStartPosition.CenterParent;var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48};bar.Controls.Add(Ui.Button("Nová složka",Create));bar.Controls.Add(Ui.Button("Použít vybranou složku",SelectFolder));Controls.Add(tree);Controls.Add(bar);var root=new TreeNode("DravoNia"){Tag=""};tree.Nodes.Add(root);Add(root,"",files,new HashSet<string>());root.Expand();tree.SelectedNode=root;}
  /// <summary>
  /// Recursively attaches non-trashed, non-external folders whose parent matches id, sorted by
  /// name; seen stops a folder id from being added twice, which also prevents endless recursion on
  /// cyclic parent links.
  /// </summary>
  void Add(TreeNode parent,string id,List<CloudFile> files,HashSet<string> seen){foreach(var f in files.Where(f=>f.kind=="folder"&&!f.trashed&&!f.external&&f.parent==id).OrderBy(f=>f.name))if(seen.Add(f.id)){var node=new TreeNode(f.name){Tag=f.id};parent.Nodes.Add(node);Add(node,f.id,files,seen);}}
  /// <summary>
  /// Rejects the root (empty Tag). FullPath includes the root text, e.g. a folder B inside A gives
  /// "DravoNia\A\B".
  /// </summary>
  void SelectFolder(){if(tree.SelectedNode==null||string.IsNullOrEmpty((string)tree.SelectedNode.Tag))throw new System.IO.IOException("Vyberte konkrétní složku nebo ji nejdřív vytvořte.");FolderId=(string)tree.SelectedNode.Tag;FolderName=tree.SelectedNode.FullPath;DialogResult=DialogResult.OK;}
  /// <summary>
  /// A null name means the prompt was cancelled. The new folder goes under the selected node's id
  /// ("" for the root), and the new node is then selected.
  /// </summary>
  void Create(){var name=InputDialog.Ask(this,"Nová složka","Název složky");if(name==null)return;var parent=tree.SelectedNode==null?"":(string)tree.SelectedNode.Tag;var id=client.CreateFolder(parent,name);var node=new TreeNode(name){Tag=id};if(tree.SelectedNode==null)tree.Nodes.Add(node);else tree.SelectedNode.Nodes.Add(node);tree.SelectedNode=node;node.EnsureVisible();}
 }
 internal sealed class SharedFolderDialog:Form{
  /// <summary>
  /// current holds the displayed folder's id, and parents holds the ids visited before it for the
  /// back button. entries stays index-aligned with the list box items.
  /// </summary>
  readonly SharedTransport transport;string current;readonly ListBox folders=new ListBox{Dock=DockStyle.Fill};readonly List<SharedFile> entries=new List<SharedFile>();readonly Stack<string> parents=new Stack<string>();readonly Label path=new Label{Dock=DockStyle.Top,Height=32};
  public string FolderId,FolderName;
  /// <summary>
  /// The accept button re-fetches the listing to check canUpload before returning. FolderName is
  /// only the current folder's name, not a path.
  /// </summary>
  public SharedFolderDialog(Destination target){transport=new SharedTransport(target);current=target.Root;Text="Sdílená cílová složka";Size=new System.Drawing.Size(650,540);StartPosition=FormStartPosition.CenterParent;var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48};bar.Controls.Add(Ui.Button("Otevřít",()=>Open()));bar.Controls.Add(Ui.Button("Zpět",()=>{if(parents.Count>0){current=parents.Pop();LoadFolder();}}));bar.Controls.Add(Ui.Button("Nová složka",Create));bar.Controls.Add(Ui.Button("Použít tuto složku",()=>{var listing=transport.Listing(current);if(!listing.canUpload)throw new System.IO.IOException("Do této složky není povolen zápis.");FolderId=current;FolderName=path.Text;DialogResult=DialogResult.OK;}));Controls.Add(folders);Controls.Add(path);Controls.Add(bar);folders.DoubleClick+=(_,__)=>Open();LoadFolder();}
  /// <summary>
  /// Only items with the folder MIME type are kept, added in the same order to entries and to the
  /// list, so that SelectedIndex indexes entries.
  /// </summary>
  void LoadFolder(){var listing=transport.Listing(current);path.Text=listing.folder.name;entries.Clear();entries.AddRange(listing.items.Where(f=>f.mimeType=="application/vnd.google-apps.folder"));folders.Items.Clear();folders.Items.AddRange(entries.Select(f=>f.name).ToArray());}
  /// <summary>
  /// The current id is pushed before descending so the back button can pop it.
  /// </summary>
  void Open(){if(folders.SelectedIndex<0)return;parents.Push(current);current=entries[folders.SelectedIndex].id;LoadFolder();}
  /// <summary>
  /// Posts the name with the current folder as parent, then reloads so the new folder shows up.
  /// </summary>
  void Create(){var name=InputDialog.Ask(this,"Nová složka","Název");if(name==null)return;transport.Api.Call("/api/linked-drive/"+transport.LinkId+"/folder",new{parent=current,name},"POST");LoadFolder();}
 }
 /// <summary>
 /// Returns the trimmed text, or null if the dialog ends without OK. The OK callback throws on
 /// blank input instead of setting DialogResult.
 /// </summary>
 static class InputDialog{public static string Ask(IWin32Window owner,string title,string label){using(var form=new Form{Text=title,Size=new System.Drawing.Size(470,190),StartPosition=FormStartPosition.CenterParent,Font=new System.Drawing.Font("Segoe UI",10)}){var layout=DialogLayout.Create(form);var text=new TextBox();DialogLayout.Row(layout,label,text,null);DialogLayout.Finish(form,layout,()=>{if(string.IsNullOrWhiteSpace(text.Text))throw new System.IO.IOException("Vyplňte název.");form.DialogResult=DialogResult.OK;});return form.ShowDialog(owner)==DialogResult.OK?text.Text.Trim():null;}}}
}
