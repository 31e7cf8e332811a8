namespace I76.Game;

using Godot;

/// <summary>The one place surfaces are added to meshes from arrays.</summary>
public static class MeshArrays
{
    /// <summary>Adds a surface; arrays without vertices add nothing, since the engine refuses an
    /// empty surface.</summary>
    public static void AddSurfaceArrays(ArrayMesh mesh, Mesh.PrimitiveType primitive, Godot.Collections.Array arrays,
        Mesh.ArrayFormat format = 0)
    {
        if (arrays.Count <= (int)Mesh.ArrayType.Vertex || arrays[(int)Mesh.ArrayType.Vertex].VariantType == Variant.Type.Nil)
            return;
        var vertices = arrays[(int)Mesh.ArrayType.Vertex];
        bool empty = vertices.VariantType switch
        {
            Variant.Type.PackedVector3Array => vertices.AsVector3Array().Length == 0,
            Variant.Type.PackedVector2Array => vertices.AsVector2Array().Length == 0,
            _ => false,
        };
        if (!empty) mesh.AddSurfaceFromArrays(primitive, arrays, null, null, format);
    }
}
