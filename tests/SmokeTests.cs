using Xunit;
namespace TunerFreeMCE.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs()
        {
            Assert.Equal("TunerFreeMCE", new TunerFreeMCECore.Preferences().ProgramName);
        }
    }
}
