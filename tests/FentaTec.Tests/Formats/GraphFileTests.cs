using FentaTec.Core.Numerics;
using FentaTec.Formats.Ai;

namespace FentaTec.Tests.Formats;

public class GraphFileTests
{
    [Fact]
    public void WrittenGraphReadsBackWithItsRoutes()
    {
        // Ids run 0 to 2, which NodeAt looks up by id below.
        GraphWriteNode[] nodes =
        [
            new(0, new Vector3d(0, 0, 0)),
            new(1, new Vector3d(4096, 0, 0), Criteria: "cover"),
            new(2, new Vector3d(8192, 0, 0)),
        ];
        GraphLink[] links = [new(0, 1, GraphFileWriter.WalkLink), new(1, 2, GraphFileWriter.WalkLink)];

        // The node capacity of 100 is kept apart from the three nodes actually written.
        byte[] bytes = GraphFileWriter.Write(100, nodes, links);
        GraphFile graph = GraphFile.Read(bytes);

        Assert.False(graph.IsPositional);
        Assert.True(graph.IsExact);
        // The writer's own output must carry no field the reader fails to recognise.
        Assert.Empty(graph.UnknownFieldHashes);
        Assert.Equal(100, graph.MaxNodes);
        Assert.Equal([0, 1, 2], graph.Nodes.Select(n => n.Id));
        Assert.Equal("cover", graph.NodeAt(1)!.CriteriaName);
        Assert.Equal(8192, graph.NodeAt(2)!.Position.X);
        Assert.Equal(links, graph.Links);
        // There is no direct link from 0 to 2, so the first step has to be node 1.
        Assert.True(graph.RouteTable!.TryGetStep(0, 2, out int next, out _));
        Assert.Equal(1, next);

        // The editor's document keeps the route table where it can rebuild it in place.
        Assert.True(GraphDocument.Read(bytes).RebuildRoutes());
    }

    [Fact]
    public void EveryFieldOfAWrittenGraphIsSkippedByItsOwnLength()
    {
        GraphWriteNode[] nodes = [new(0, new Vector3d(0, 0, 0)), new(1, new Vector3d(4096, 0, 0))];
        byte[] bytes = GraphFileWriter.Write(2, nodes, [new(0, 1, GraphFileWriter.WalkLink)]);
        var reader = new GraphStreamReader(bytes);
        var skipped = new List<GraphValueType>();

        // The walk a reader makes over fields it does not know: the hash, the type and the value.
        reader.ReadRawUInt32();
        while (!reader.IsAtEnd)
        {
            reader.ReadUInt32();
            // This call only passes over the type; the call after it skips the value and reports
            // what type it had.
            reader.SkipValue();
            skipped.Add(reader.SkipValue());
        }

        // A blob field makes sure the length-prefixed branch is taken at least once.
        Assert.Contains(GraphValueType.Blob, skipped);
        // Ending exactly on the last byte shows that no field's length was over- or under-counted.
        Assert.Equal(bytes.Length, reader.Position);
    }
}
