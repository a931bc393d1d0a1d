namespace Brarato.Core.World;

/// <summary>Makes the chunk at a position the first time the world asks for it.</summary>
public interface IChunkGenerator
{
    Chunk Generate(ChunkPos position);
}
