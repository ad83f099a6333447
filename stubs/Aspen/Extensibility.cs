// Stand-in: the namespace of the host simulator's extensibility assembly. AfamAssay.cs imports it and uses
// nothing from it, so only the namespace has to exist here.
namespace BelneLia.Aspen.Extensibility
{
}
