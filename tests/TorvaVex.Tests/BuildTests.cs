using Xunit;

namespace TorvaVex.Tests
{
    public class BuildTests
    {
        [Fact]
        public void ProgramAssemblyLoads()
        {
            Assert.Equal("TorvaVex", typeof(TorvaVex.App).Assembly.GetName().Name);
        }
    }
}
