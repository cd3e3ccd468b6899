// Tests of the return-code explanations read from the library's native string table.
using System.ComponentModel;
using Lantevan.WinNcc.NativeInterop;
using Xunit;

namespace Lantevan.Integrity.NativeInterop.Tests
{
    public class ExplanationTests
    {
        [Fact]
        public void ExplainsACodeWithTheTextOfItsString()
        {
            Assert.Equal("The directory does not exist.", VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(8));
        }

        [Fact]
        public void ACodeWithNoStringThrows()
        {
            Assert.Throws<Win32Exception>(() => VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(9));
        }
    }
}
