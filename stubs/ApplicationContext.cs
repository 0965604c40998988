// Stand-in for the host's application context (an IApplicationContext): holds the current game
// session, which the host sets. The host itself is not here.
using Amazon.Fuel.Common.Contracts;

namespace Stubs {
    public class ApplicationContext : IApplicationContext {
        public GameSession GameSession { get; set; }
    }
}
