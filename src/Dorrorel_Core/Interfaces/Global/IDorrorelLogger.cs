/*
 * Exposes a settable Serilog logger for an implementing class.
 */
using Serilog;

namespace Dorrorel_Core.Interfaces.Global {
    public interface IDorrorelLogger {
        ILogger ClassLogger { get; set; }
    }
}
