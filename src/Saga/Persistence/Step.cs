/*
 * One unit of work inside a saga, found by its CorrelationId, assembly and name. It records its
 * order, its times and its message count. Pages starts as an empty set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace dalrimex.Bus.Saga.Persistence;

public class Step
{
    public Guid Id { get; set; }
    public Guid CorrelationId { get; set; }
    public int Order { get; set; }
    /// <summary>
    /// AllowEmptyStrings = false makes data-annotation validation reject both "" and null.
    /// </summary>
    [Required(AllowEmptyStrings = false)]
    public string AssemblyName { get; set; }
    [Required(AllowEmptyStrings = false)]
    public string Name { get; set; }
    public virtual DateTime StartTime { get; set; }
    public virtual DateTime? EndTime { get; set; }
    public virtual int MessageTotal { get; set; }
    public virtual ICollection<StepPage> Pages { get; set; } = new HashSet<StepPage>();
}
