/*
 * Declares an empty public Engine class with no members.
 */
namespace QualaVia.Engine {
    public class Engine {
    }
}
