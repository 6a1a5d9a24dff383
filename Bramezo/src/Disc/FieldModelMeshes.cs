using System.Numerics;
using Bramezo.Battling;

namespace Bramezo.Disc;

/// <summary>Turns decoded field geometry into renderable mesh blocks.</summary>
public static class FieldModelMeshes
{
    /// <summary>Texture page an extended packet names once the map's origin is added.</summary>
    static int Relocate(int page, (int X, int Y)? origin)
    {
        if (!origin.HasValue)
        {
            return page;
        }

        // Keeps the bits above the low five, so the semi-transparency mode read from bits 5–6
        // survives. X counts in 64-unit columns and fills the low four bits, and Y's bit 8 becomes
        // bit 4. Page 0x25 with origin (320, 256) gives 0x20 | 5 | 0x10 = 0x35.
        return (page & ~0x1F)
            | ((origin.Value.X / 64) & 0xF)
            | ((origin.Value.Y & 256) >> 4);
    }

    static readonly string[] BlendNames = ["mix", "add", "subtract", "add"];

    /// <summary>Builds renderable blocks, coordinates in the model's own units.</summary>
    public static MeshModel Build(FieldModel model, VramPictureSet textures,
        bool fullPages = false, (int X, int Y)? textureOrigin = null, FieldLighting? lighting = null,
        bool unwrittenColour = false, bool litBuild = false)
    {
        var mesh = new MeshModel();
        foreach (var block in model.Blocks)
        {
            mesh.Blocks.Add(BuildBlock(block, textures, fullPages, textureOrigin,
                lighting, unwrittenColour, litBuild));
        }

        // Whole pages are drawn as they are; only boxed pictures are packed.
        if (!fullPages)
        {
            // Runs after every block is built, so pictures from different blocks on the same page
            // and palette share one atlas.
            Pack(mesh, textures);
        }

        return mesh;
    }

    static MeshBlock BuildBlock(FieldModelBlock block, VramPictureSet textures, bool fullPages,
        (int X, int Y)? textureOrigin, FieldLighting? lighting, bool unwrittenColour, bool litBuild)
    {
        var groups = new List<MeshGroup>();
        var lookup = new Dictionary<(
            string Texture, string Blend, double Opacity, bool Environment, bool Unshaded, bool Cued, bool MatrixLit), MeshGroup
        >();
        int shapes = block.Morphs.Length;

        // Each shape is held as the offset every one of the model's vertices
        // travels with it (zero when the shape leaves it alone).
        var morphValues = new double[shapes][];
        for (int i = 0; i < shapes; i++)
        {
            var value = morphValues[i] = new double[block.VertexCount * 3];
            var morph = block.Morphs[i];
            for (int j = 0; j < morph.VertexIndices.Length; j++)
            {
                int vertex = morph.VertexIndices[j];
                // Same scale and Y flip as the positions in CornerVertex, so an offset adds
                // directly to a position. Vertices no shape lists stay zero, and a vertex listed
                // twice keeps the later offset.
                value[vertex * 3] = morph.Offsets[j * 3] / 64.0;
                value[vertex * 3 + 1] = -morph.Offsets[j * 3 + 1] / 64.0;
                value[vertex * 3 + 2] = morph.Offsets[j * 3 + 2] / 64.0;
            }
        }

        foreach (FieldPrimitive primitive in block.Primitives)
        {
            // Environment-mapped triangles draw from a fixed box of their page
            // and carry the vertex normals the mapping is computed from.
            if (primitive.Environment)
            {
                int page = Relocate(primitive.TexturePage, textureOrigin);
                // Always a triangle of corners 0–2, drawn from the fixed 128×128 box at the page's
                // origin, and unshaded whenever lighting is given.
                MeshGroup envGroup = FindGroup(
                    fullPages
                        ? textures.Page(page, primitive.Clut, (0, 0, 128, 128))
                        : textures.PageName(page, primitive.Clut, (0, 0, 128, 128)),
                    "opaque", 1.0, true, lighting is not null, false, false);
                double[] envNormal = PlaceGroup(primitive);

                for (int corner = 0; corner < 3; corner++)
                {
                    int vertex = primitive.Index(corner);
                    CornerVertex(envGroup, vertex, primitive);
                    // StoreNormal appends nothing for a zero-length normal, so the face normal
                    // goes in instead to keep three values per corner.
                    if (!StoreNormal(envGroup, vertex))
                    {
                        envGroup.Normals.AddRange(envNormal);
                    }

                    short nx = block.Normals[vertex * 3];
                    short ny = block.Normals[vertex * 3 + 1];
                    short nz = block.Normals[vertex * 3 + 2];
                    // The group was created with environment set, so this list is never null here.
                    // Fixed point 4096 is 1.0, and Y is negated like the positions.
                    envGroup.EnvironmentNormals!.Add(nx / 4096.0);
                    envGroup.EnvironmentNormals.Add(-ny / 4096.0);
                    envGroup.EnvironmentNormals.Add(nz / 4096.0);
                    envGroup.LightNormals.AddRange(new double[] { 0.0, 0.0, 0.0 });
                    // A fixed centre coordinate. Pack still remaps it into the atlas and records
                    // the picture's box in EnvironmentOrigin and EnvironmentSize for these groups.
                    envGroup.Uv.Add(0.5);
                    envGroup.Uv.Add(0.5);
                    envGroup.Colors.AddRange(new double[] { 1, 1, 1, 1 });
                }
                continue;
            }

            int points = primitive.Corners;
            int relocatedPage = Relocate(primitive.TexturePage, textureOrigin);
            // The texture box the polygon's corners cover.
            int minU = 0, minV = 0, pageWidth = 1, pageHeight = 1;
            if (primitive.Textured)
            {
                // U and V are bytes, so the box starts inverted at 255..0 and the corners widen
                // it. The width is inclusive: corners at U 10 and 41 give a width of 32.
                minU = minV = 255;
                int maxU = 0, maxV = 0;
                for (int corner = 0; corner < points; corner++)
                {
                    var (u, v) = primitive.Uv(corner);
                    minU = Math.Min(minU, u);
                    minV = Math.Min(minV, v);
                    maxU = Math.Max(maxU, u);
                    maxV = Math.Max(maxV, v);
                }
                pageWidth = maxU - minU + 1;
                pageHeight = maxV - minV + 1;
            }
            else
            {
                minU = minV = 0;
                pageWidth = pageHeight = 1;
            }

            // A background is distributed a whole page at a time.
            if (fullPages)
            {
                minU = minV = 0;
                pageWidth = pageHeight = 256;
            }

            string texture = primitive.Textured
                ? (fullPages
                    ? textures.Page(relocatedPage, primitive.Clut, (minU, minV, pageWidth, pageHeight))
                    : textures.PageName(relocatedPage, primitive.Clut, (minU, minV, pageWidth, pageHeight)))
                : "";
            // Bits 5 and 6 of the relocated page pick the mode; -1 marks an opaque polygon.
            int mode = primitive.SemiTransparent ? ((relocatedPage >> 5) & 3) : -1;
            string blend = mode < 0 ? "opaque" : BlendNames[mode];
            // Mode 0 averages with what is already drawn; a textured mode 3
            // adds a quarter of the texture.
            double opacity = mode == 0 ? 0.5
                : (mode == 3 && primitive.Textured ? 0.25 : 1.0);
            // An untextured mode 3 adds a quarter of its colour.
            double brightness = mode == 3 && !primitive.Textured ? 0.25 : 1.0;
            bool modulated = primitive.Textured && (primitive.MeshType & 2) == 0;
            // The low three bytes of Command are the flat colour, red lowest. A modulated, non-raw
            // texture starts black when unwrittenColour is set.
            double[] flat = primitive.Textured
                ? (modulated && unwrittenColour && !primitive.RawTexture
                    ? new[] { 0.0, 0, 0, 1 }
                    : new[] { 1.0, 1, 1, 1 })
                : new[]
                {
                    (primitive.Command & 0xFF) / 255.0,
                    ((primitive.Command >> 8) & 0xFF) / 255.0,
                    ((primitive.Command >> 16) & 0xFF) / 255.0,
                    1.0,
                };
            // Applied after the choice, so every source of flat colour gets the quarter brightness
            // of an untextured mode 3.
            flat = new[] { flat[0] * brightness, flat[1] * brightness, flat[2] * brightness, flat[3] };

            bool rawTexture = primitive.Textured && primitive.RawTexture;
            // Matrix lighting needs both lighting and a lit build, and only these mesh types; raw
            // textures among them are not depth-cued and stay unshaded.
            bool matrixLit = lighting is not null && litBuild
                && (primitive.MeshType is 0 or 1 or 2 or 3 or 8 or 9);
            bool cued = matrixLit && !rawTexture;
            MeshGroup group = FindGroup(texture, blend, opacity, false,
                (lighting is not null && !cued) || rawTexture, modulated, cued);
            // Raw textures drop the colour chosen above. Depth-cued polygons replace it too, with
            // an untextured colour at half the /255 scale.
            if (rawTexture)
            {
                flat = new[] { 1.0, 1, 1, 1 };
            }
            if (cued)
            {
                flat = primitive.Textured
                    ? new[] { 1.0, 1, 1, 1 }
                    : new[] { (primitive.Command & 0xFF) / 510.0 * brightness,
                        ((primitive.Command >> 8) & 0xFF) / 510.0 * brightness,
                        ((primitive.Command >> 16) & 0xFF) / 510.0 * brightness, 1.0 };
            }
            // The polygon's face normal, used where a corner has no normal of its own.
            double[] normal = PlaceGroup(primitive);
            // Both block flag 16 and SeparateNormals must be set; otherwise every corner takes the
            // face normal.
            bool separateNormals = (block.Flags & 16) != 0 && block.SeparateNormals;

            // Polygons of mesh types with bit 2 set are lit by their vertex
            // normals; all others by the face normal.
            bool inverts = (primitive.MeshType & 2) != 0;
            // Computed only when it is used; with bit 2 set the tuple stays zero and is never
            // read.
            var (nxF, nyF, nzF) = inverts
                ? default
                : FaceNormal(block.Vertices, primitive.I0, primitive.I1, primitive.I2);

            // The second triangle takes corners 3, 2 and 1, sharing the edge between corners 1 and
            // 2 with the first.
            ReadOnlySpan<int> order = points == 4 ? [0, 1, 2, 3, 2, 1] : [0, 1, 2];

            // A four-cornered polygon draws as two triangles sharing an edge.
            foreach (int corner in order)
            {
                int vertex = primitive.Index(corner);
                // Every corner must add to each per-corner list in step: three values to Vertices,
                // Normals and LightNormals, two to Uv, four to Colors, twelve to OrderCorners and
                // three to each shape. Pack appends these lists group onto group, so one short
                // list misaligns every later corner.
                CornerVertex(group, vertex, primitive);
                // Corners of a packet are recorded with the brightness they
                // were written at.
                if (primitive.PacketIndex >= 0)
                {
                    // One entry per drawn corner, so a quad's two shared corners are recorded
                    // twice. Brightness is 0.25 or 1.0.
                    group.PacketCorners.Add((
                        primitive.PacketIndex, corner, brightness));
                }
                if (inverts)
                {
                    group.LightNormals.AddRange(new[]
                    {
                        block.Normals[vertex * 3] / 4096.0,
                        -block.Normals[vertex * 3 + 1] / 4096.0,
                        block.Normals[vertex * 3 + 2] / 4096.0,
                    });
                }
                else
                {
                    group.LightNormals.AddRange(new[] { nxF / 4096.0, -nyF / 4096.0, nzF / 4096.0 });
                }

                // A block with separate normals uses the vertex's own normal where it has one.
                if (!separateNormals || !StoreNormal(group, vertex))
                {
                    group.Normals.AddRange(normal);
                }

                if (primitive.Textured)
                {
                    var (u, v) = primitive.Uv(corner);
                    // Relative to the polygon's own box, with 0 at its first texel; Pack turns
                    // this into atlas coordinates. A corner at U 41 in a box from 10, width 32,
                    // gives 31/32.
                    group.Uv.Add((u - minU) / (double)pageWidth);
                    group.Uv.Add((v - minV) / (double)pageHeight);
                }
                else
                {
                    group.Uv.Add(0.0);
                    group.Uv.Add(0.0);
                }
                // Per-vertex light replaces the flat colour only for vertex-normal mesh types that
                // are neither raw nor depth-cued.
                if (lighting is not null && (primitive.MeshType & 2) != 0
                    && !rawTexture && !cued)
                {
                    var (lr, lg, lb) = lighting.Light(block.Normals[vertex * 3],
                        block.Normals[vertex * 3 + 1], block.Normals[vertex * 3 + 2],
                        primitive.Textured ? null : ((int)primitive.Command & 0xFF,
                            (int)((primitive.Command >> 8) & 0xFF), (int)((primitive.Command >> 16) & 0xFF)));
                    // 128 is a unit for a modulated texture, 255 for a flat polygon.
                    double unit = primitive.Textured ? 128.0 : 255.0;
                    group.Colors.AddRange(new[]
                    {
                        lr / unit * brightness, lg / unit * brightness, lb / unit * brightness, 1.0,
                    });
                }
                else
                {
                    group.Colors.AddRange(flat);
                }
            }
        }

        return new MeshBlock { Groups = groups, Flags = block.Flags };

        // A model's polygons are drawn collected by what is drawn the same way,
        // in the order each is first asked for among its polygons.
        MeshGroup FindGroup(string texture, string blend, double opacity, bool environment, bool unshaded = false, bool cued = false, bool matrixLit = false)
        {
            // Opacity is keyed as a double, but it only ever takes the constants 0.5, 0.25 and
            // 1.0, so equal modes compare equal.
            var key = (texture, blend, opacity, environment, unshaded, cued, matrixLit);
            if (lookup.TryGetValue(key, out MeshGroup? existing))
            {
                return existing;
            }

            var group = new MeshGroup
            {
                Texture = texture,
                Blend = blend,
                Opacity = opacity,
                EnvironmentNormals = environment ? [] : null,
                Unshaded = unshaded,
                DepthCued = cued,
                MatrixLit = matrixLit,
            };
            // One morph list per shape, so CornerVertex can index Morphs[i] for every shape.
            for (int i = 0; i < shapes; i++)
            {
                group.Morphs.Add([]);
            }
            lookup[key] = group;
            groups.Add(group);
            return group;
        }

        // The unit face normal of a triangle's first three corners, from the
        // cross product of two of its edges; straight up where the corners
        // are collinear. The X and Z components are flipped.
        double[] PlaceGroup(FieldPrimitive primitive)
        {
            short[] v = block.Vertices;
            int aS = primitive.I0 * 3, bS = primitive.I1 * 3, cS = primitive.I2 * 3;
            double ax = v[bS] - v[aS];
            double ay = v[bS + 1] - v[aS + 1];
            double az = v[bS + 2] - v[aS + 2];
            double bx = v[cS] - v[aS];
            double by = v[cS + 1] - v[aS + 1];
            double bz = v[cS + 2] - v[aS + 2];
            double x = ay * bz - az * by;
            double y = az * bx - ax * bz;
            double z = ax * by - ay * bx;
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (length > 0)
            {
                x /= length;
                y /= length;
                z /= length;
            }
            else
            {
                x = 0;
                y = 1;
                z = 0;
            }

            // This equals the cross product taken on the drawn positions, whose Y is negated.
            // Mirroring Y maps (x, y, z) to (x, -y, z), and the mirror also reverses the winding,
            // which negates the result.
            return [-x, y, -z];
        }

        // Appends one corner to a group: its vertex position, the positions
        // of the polygon's four corners (the last repeated for a triangle),
        // and its offset in each shape.
        void CornerVertex(MeshGroup group, int vertex, FieldPrimitive primitive)
        {
            short[] verts = block.Vertices;
            group.Vertices.Add(verts[vertex * 3] / 64.0);
            group.Vertices.Add(-verts[vertex * 3 + 1] / 64.0);
            group.Vertices.Add(verts[vertex * 3 + 2] / 64.0);
            for (int i = 0; i < 4; i++)
            {
                // A triangle repeats its third corner, giving corner indices 0, 1, 2, 2.
                int of = primitive.Index(Math.Min(i, primitive.Corners - 1));
                group.OrderCorners.Add(verts[of * 3] / 64.0);
                group.OrderCorners.Add(-verts[of * 3 + 1] / 64.0);
                group.OrderCorners.Add(verts[of * 3 + 2] / 64.0);
            }

            // The same corner in each shape.
            for (int i = 0; i < shapes; i++)
            {
                double[] value = morphValues[i];
                group.Morphs[i].Add(value[vertex * 3]);
                group.Morphs[i].Add(value[vertex * 3 + 1]);
                group.Morphs[i].Add(value[vertex * 3 + 2]);
            }
        }

        // Appends the vertex's own normal, normalised; reports whether it
        // had one to append.
        bool StoreNormal(MeshGroup group, int vertex)
        {
            short[] normals = block.Normals;
            double nx = normals[vertex * 3], ny = normals[vertex * 3 + 1], nz = normals[vertex * 3 + 2];
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Nothing is appended for a zero normal; the caller must append a fallback.
            if (length == 0)
            {
                return false;
            }
            group.Normals.Add(nx / length);
            group.Normals.Add(-ny / length);
            group.Normals.Add(nz / length);
            return true;
        }
    }

    /// <summary>
    /// The normal the face through vertices <paramref name="i0"/>,
    /// <paramref name="i1"/> and <paramref name="i2"/> is lit by: the outer
    /// product of two of its edges, scaled down by the square root of its
    /// largest component and normalised in fixed point. Where the three
    /// corners are collinear the result is zero.
    /// </summary>
    public static (int X, int Y, int Z) FaceNormal(
        short[] vertices, int i0, int i1, int i2)
    {
        var ax = new BattlingVector(vertices[i1 * 3] - vertices[i0 * 3],
            vertices[i1 * 3 + 1] - vertices[i0 * 3 + 1],
            vertices[i1 * 3 + 2] - vertices[i0 * 3 + 2]);
        var bx = new BattlingVector(vertices[i2 * 3] - vertices[i0 * 3],
            vertices[i2 * 3 + 1] - vertices[i0 * 3 + 1],
            vertices[i2 * 3 + 2] - vertices[i0 * 3 + 2]);
        BattlingVector outer = BattlingMath.OuterProduct0(bx, ax);
        var (x, y, z) = (outer.X, outer.Y, outer.Z);
        // Takes the component largest in absolute value, with x winning ties, and uses its
        // magnitude.
        int magnitude = Math.Abs(Math.Abs(x) >= Math.Abs(y) && Math.Abs(x) >= Math.Abs(z) ? x
            : Math.Abs(y) >= Math.Abs(z) ? y : z);
        int unit = BattlingMath.SquareRoot0(magnitude);
        // Collinear corners give a zero product; returning here also avoids dividing by zero
        // below.
        if (unit == 0)
        {
            return (0, 0, 0);
        }
        BattlingMath.Normalize(x / unit, y / unit, z / unit, out BattlingDirection normal);
        return (normal.X, normal.Y, normal.Z);
    }

    // ------------------------------------------------------------------
    // Texture packing.
    //
    // The pictures the groups draw from are packed into one atlas per
    // texture page and palette, and every group's texture coordinates are
    // moved into the atlas.
    // ------------------------------------------------------------------

    static void Pack(MeshModel model, VramPictureSet textures)
    {
        // The pictures in use, by page and palette, in the order first met,
        // so that the same model always gives the same atlases.
        var windows = new List<((int Top, int ColourGroup) Key, Dictionary<string, (int X, int Y, int Width, int Height)> Members)>();
        foreach (MeshBlock block in model.Blocks)
        {
            foreach (MeshGroup group in block.Groups)
            {
                if (group.Texture == "")
                {
                    continue;
                }
                var (status, clut, box) = VramPictureSet.Parse(group.Texture);
                int found = windows.FindIndex(entry => entry.Key == (status, clut));
                if (found < 0)
                {
                    windows.Add(((status, clut),
                        new Dictionary<string, (int X, int Y, int Width, int Height)>(StringComparer.Ordinal)));
                    found = windows.Count - 1;
                }
                // A picture with no box covers its whole 256×256 page. A texture name met in
                // several groups is stored once.
                windows[found].Members[group.Texture] = box ?? (0, 0, 256, 256);
            }
        }

        // Per page and palette, pictures are ordered by descending height with
        // the name as tiebreaker and shelf-packed with 8 texels of padding on
        // each side; the atlas is a power of two each way.
        var built = new Dictionary<string,
            (string Atlas, int X, int Y, int Width, int Height, int PageWidth, int PageHeight)
        >(StringComparer.Ordinal);
        foreach (var window in windows)
        {
            // Sorted by descending height, then by ordinal name, so equal input always gives the
            // same layout.
            var pictures = window.Members.OrderBy(
                member => member.Value.Height, Comparer<int>.Create((a, b) => b - a))
                .ThenBy(member => member.Key, StringComparer.Ordinal).ToList();
            long area = window.Members.Values.Sum(
                box => (long)(box.Width + 16) * (box.Height + 16));
            // The side is at least the widest padded picture, so no picture overflows a row on its
            // own. Three 32×32 pictures pad to 48×48; the area is 6912, whose root ≈ 83.1 rounds
            // up to 84, and then to 128.
            int side = PowerOfTwo(Math.Max(
                window.Members.Values.Max(box => box.Width + 16),
                (int)Math.Ceiling(Math.Sqrt(area))));

            // Pack every picture, padded, row by row.
            int cursorX = 0;
            int cursorY = 0;
            int rowHeight = 0;
            var regions = new List<VramPictureSet.Region>();
            var placements = new List<(string Picture, int GridX, int GridY, int Width, int Height)>();
            foreach (var member in pictures)
            {
                string name = member.Key;
                var (boxX, boxY, width, height) = member.Value;
                // Starts a new shelf below the tallest padded picture of the current one. The
                // atlas height is not bounded by side.
                if (cursorX + width + 16 > side)
                {
                    cursorX = 0;
                    cursorY += rowHeight;
                    rowHeight = 0;
                }
                // The placement points at the picture inside its 8-texel border; the region
                // records the corner of the padded cell.
                placements.Add((name, cursorX + 8, cursorY + 8, width, height));
                regions.Add(new VramPictureSet.Region(boxX, boxY, width, height, cursorX, cursorY));
                cursorX += width + 16;
                rowHeight = Math.Max(rowHeight, height + 16);
            }
            // The used height rounded up to a power of two. The three 48-high cells above fill two
            // rows, so 96 becomes 128.
            int pageHeight = 1 << BitLength(Math.Max(1, cursorY + rowHeight - 1));

            string atlas = textures.Atlas(window.Key.Top, window.Key.ColourGroup,
                new VramPictureSet.AtlasLayout(side, pageHeight, regions.ToArray()), false);
            foreach (var (picture, gridX, gridY, width, height) in placements)
            {
                built[picture] = (atlas, gridX, gridY, width, height, side, pageHeight);
            }
        }

        // Every polygon draws from the atlas its picture is packed into, and
        // from where the picture starts within that atlas; groups whose
        // polygons then agree on everything are drawn together.
        foreach (MeshBlock block in model.Blocks)
        {
            var rebuilt = new List<MeshGroup>();
            var merged = new Dictionary<
                (string Texture, string Blend, double Opacity, string Cull, bool Environment, bool Unshaded, bool Cued, bool MatrixLit), MeshGroup>();
            foreach (MeshGroup group in block.Groups)
            {
                if (group.Texture != "")
                {
                    // Every non-empty texture was entered in the first pass, so this lookup cannot
                    // miss.
                    var origin = built[group.Texture];
                    string atlas = origin.Atlas;
                    int originX = origin.X;
                    int originY = origin.Y;
                    int width = origin.Width;
                    int height = origin.Height;
                    int pageWidth = origin.PageWidth;
                    int pageHeight = origin.PageHeight;
                    for (int i = 0; i < group.Uv.Count; i += 2)
                    {
                        // Maps the picture's 0–1 range into its atlas cell. With originX 8, width
                        // 32 and page width 128, U 0.5 becomes (8 + 16) / 128 = 0.1875.
                        group.Uv[i] = (originX + group.Uv[i] * width) / pageWidth;
                        group.Uv[i + 1] = (originY + group.Uv[i + 1] * height) / pageHeight;
                    }
                    group.Texture = atlas;
                    if (group.EnvironmentNormals is not null)
                    {
                        group.EnvironmentOrigin = [originX / (double)pageWidth, originY / (double)pageHeight];
                        group.EnvironmentSize = [width / (double)pageWidth, height / (double)pageHeight];
                    }
                }

                // Groups that differed only by picture now share an atlas name and can merge. This
                // key also includes Cull.
                var key = (
                    group.Texture, group.Blend, group.Opacity, group.Cull,
                    Environment: group.EnvironmentNormals is not null,
                    group.Unshaded, group.DepthCued, group.MatrixLit
                );
                if (!merged.TryGetValue(key, out MeshGroup? existing))
                {
                    merged[key] = group;
                    rebuilt.Add(group);
                    continue;
                }

                existing.Vertices.AddRange(group.Vertices);
                existing.Normals.AddRange(group.Normals);
                existing.LightNormals.AddRange(group.LightNormals);
                existing.OrderCorners.AddRange(group.OrderCorners);
                existing.Uv.AddRange(group.Uv);
                existing.Colors.AddRange(group.Colors);
                existing.PacketCorners.AddRange(group.PacketCorners);
                // Environment is part of the key, so when this group has environment normals the
                // existing one does too.
                if (group.EnvironmentNormals is not null)
                {
                    existing.EnvironmentNormals!.AddRange(group.EnvironmentNormals);
                }
                // Within a block every group holds one list per shape, so both counts are equal.
                for (int i = 0; i < existing.Morphs.Count && i < group.Morphs.Count; i++)
                {
                    existing.Morphs[i].AddRange(group.Morphs[i]);
                }
            }
            block.Groups = rebuilt;
        }

        // The single pictures are dropped once they are packed into atlases.
        foreach (string name in built.Keys)
        {
            // Each picture packed into an atlas leaves the set; the atlases stay.
            textures.Remove(name);
        }
    }

    /// <summary>
    /// The number of bits needed for the value, or 0 for zero or a negative value.
    /// </summary>
    static int BitLength(int value) => value > 0 ? 32 - BitOperations.LeadingZeroCount((uint)value) : 0;

    /// <summary>
    /// The smallest power of two at least the value: 84 gives 128, 128 stays 128, and 1 stays 1.
    /// </summary>
    static int PowerOfTwo(int value) => 1 << BitLength(value - 1);
}
