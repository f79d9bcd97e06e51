/*
 * Binds the shared Step mapping to the Step entity itself, with no extra configuration.
 */
using dalrimex.Bus.Saga.Persistence;

namespace dalrimex.Bus.Saga.Persistence.Base.Configuration
{
    public class StepConfiguration : dalrimex.Bus.Saga.Persistence.Configuration.StepConfigurationBase<dalrimex.Bus.Saga.Persistence.Step>
    {
    }
}
