/*
 * Exposes the regression switch for reading and writing, but the reactor results only for reading.
 */
namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamAssayMolecularCharacterization
    {
        bool EnableRegression { get; set; }
        IMCToMBReactorData MBReactorResults { get; }
    }
}
