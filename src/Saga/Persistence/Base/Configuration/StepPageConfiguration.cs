/*
 * Binds the shared StepPage mapping to the StepPage entity itself, with no extra configuration.
 */
namespace dalrimex.Bus.Saga.Persistence.Base.Configuration
{
    public class StepPageConfiguration : dalrimex.Bus.Saga.Persistence.Configuration.StepPageConfigurationBase<dalrimex.Bus.Saga.Persistence.StepPage>
    {
    }
}
