/*
 * Checks Nico.Login against the shared service: the StandIn account signs in, and a wrong password
 * returns false and clears isLogin.
 */
using Xunit;
using static NicoLib.Tests.StandIn;

namespace NicoLib.Tests {
    public class NicoTests {
        [Fact]
        public void LoginSucceedsOnlyWithTheRightPassword() {
            // Reading Service runs StandIn's static initializer, which starts the service and sets
            // the proxy before Nico sends a request.
            Assert.NotNull(Service);
            var nico = new Nico();
            Assert.True(nico.Login(Mail, Password));
            Assert.True(nico.isLogin);
            Assert.False(nico.Login(Mail, "wrong"));
            Assert.False(nico.isLogin);
        }
    }
}
