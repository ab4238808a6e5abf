using System;
using System.Collections.Generic;
namespace SelnoLia {
    public sealed class ActivityRateMeter { public readonly Dictionary<string,long> Rates = new Dictionary<string,long>(); public long Update(List<TransferActivity> rows, DateTime now) { throw new NotImplementedException(); } }
    public sealed class DesktopTransferStatus { public int Active, Waiting, Watches; public long BytesPerSecond; public static DesktopTransferStatus Build(List<TransferActivity> rows) { throw new NotImplementedException(); } public string Tooltip(Settings settings) { throw new NotImplementedException(); } }
    public sealed class TrayViewState { public bool CanStart, NeedsLogin, HasError; public string Title, Detail; public static TrayViewState Build(Settings settings, List<VersionRecord> versions, bool signedIn, string accountError, string[] statuses) { throw new NotImplementedException(); } }
}
