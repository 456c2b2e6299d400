/*
 * Interface for objects that expose an int key used to order them.
 */
namespace Neutronium
{
    public interface IOrderKey
    {
        int OrderKey { get; }
    }
}
