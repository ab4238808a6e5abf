/*
 * Data shapes for the cloud API: file and folder entries, connected storages, the signed-in
 * account, and an IOException subclass carrying a numeric status, which Maintain checks for 409
 * when trashing folders.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace SelnoLia {
 public sealed class CloudFile {
  public string id,parent,name,kind,account_id,fingerprint,revision;
  public long size;public double modified;public bool ready,trashed,external;
 }
 public sealed class CloudStorage {
  public string id,name,providerName,status,backend;public bool connected;
 }
 public sealed class CloudMe {
  public string csrf,username,accountType,workspaceId;public bool canWrite;
  public int chunkSize;public List<CloudStorage> storages;
 }
 public sealed class CloudException : IOException {
  public readonly int Status;
  public CloudException(int status,string message):base(message){Status=status;}
 }
}
