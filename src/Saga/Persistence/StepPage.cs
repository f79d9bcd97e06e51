/*
 * A numbered page that is recorded against a step through StepId.
 */
using System;

namespace dalrimex.Bus.Saga.Persistence;
public class StepPage
{
    public Guid StepId { get; set; }
    public int PageNumber { get; set; }
}
