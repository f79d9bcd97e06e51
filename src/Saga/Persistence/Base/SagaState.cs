/*
 * Concrete saga state that adds nothing to SagaStateBase, so it can be mapped and instantiated.
 */
namespace dalrimex.Bus.Saga.Persistence.Base
{
    public class SagaState : SagaStateBase
    {
    }
}
