/*
 * Declares LiveInfo as an internal class with no members.
 */
namespace NicoLib {
    class LiveInfo {
    }
}
