/*
 * Shared block options: up to 12 or 64 concurrent calls per execution block, and greedy grouping
 * so batch blocks accept items as soon as they are offered.
 */
using System.Threading.Tasks.Dataflow;

namespace SOLVOTOR.CalvaVex.Environment.Management.DBToolkit.Internal.ImportFromDataXml.Parallelism;

internal static class ParallelismDefinition
{
    public static readonly ExecutionDataflowBlockOptions NormalParallelism = new() { MaxDegreeOfParallelism = 12 };
    public static readonly ExecutionDataflowBlockOptions ExtremeParallelism = new() { MaxDegreeOfParallelism = 64 };
    public static readonly GroupingDataflowBlockOptions GroupingDataflowBlockOptions = new() { Greedy = true };
}
