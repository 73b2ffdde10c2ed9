// Stand-in for Jotunn's extension methods (Jotunn.Extensions), written from the add-ons' calls:
// two add-on files import this namespace and call none of its methods, so it holds none.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
