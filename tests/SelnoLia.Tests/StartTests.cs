using System.IO;
using Xunit;
namespace SelnoLia.Tests {
    public class StartTests {
        [Fact]
        public void StoreCreatesPrivateProfile() {
            var data = Path.Combine(Path.GetTempPath(), "selnolia-start-" + System.Guid.NewGuid().ToString("N"));
            var store = new Store(data);
            Assert.True(Directory.Exists(store.Root));
        }
    }
}
