/*
 * Binds the shared saga-state table mapping to the concrete SagaState entity, adding nothing.
 */
namespace dalrimex.Bus.Saga.Persistence.Base.Configuration
{
    public class SagaStateConfiguration : dalrimex.Bus.Saga.Persistence.Configuration.SagaStateConfigurationBase<dalrimex.Bus.Saga.Persistence.Base.SagaState>
    {
    }
}
