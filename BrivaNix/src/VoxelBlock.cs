/*
 * Sorts a point array into an axis-aligned grid of boxes. The constructor measures the bounding
 * box of the points that are not at the origin, pads it by one unit on each side, and splits it
 * into the requested number of cells per axis. It then records each such point's array index in
 * the cell that contains it. Cells are created only when a point falls in them, and each is
 * appended to AllBlocks when created. Clean later drops cells that hold no indices and rebuilds
 * AllBlocks, and ClearSelections resets the selection flag on every listed cell.
 */
using System.Collections.Generic;
using FENVOTRO.Util;
using FENVOTRO.Util.Primitives;
using OpenTK;

namespace BrivaNix
{
    public class VoxelGrid
    {
        /// <summary>
        /// Flat list of created cells: in creation order as GetBlock fills it, and in x, y, z index
        /// order after Clean.
        /// </summary>
        public List<VoxelBlock> AllBlocks = new List<VoxelBlock>();
        /// <summary>
        /// Indexed as [x][y][z]; a cell stays null until a point lands in it.
        /// </summary>
        public VoxelBlock[][][] Blocks;

        private double verticalResolution, horizontalResolution, depthResolution;
        private readonly int verticalBlocks;
        private readonly int horizontalBlocks;
        private readonly int depthBlocks;
        private double left, right, bottom, top, near, far;

        public VoxelGrid(Point3D[] pointsList, int horizontalBlocks, int verticalBlocks, int depthBlocks)
        {
            // Only zero counts are rejected here; each count is used below as an array length and
            // as a divisor.
            if (horizontalBlocks == 0 || verticalBlocks == 0 || depthBlocks == 0)
            {
                throw new System.Exception("Number of block in every direction should be grater than zero");
            }

            if (!pointsList.IsValid())
            {
                throw new System.Exception("Invalid point list");
            }

            this.horizontalBlocks = horizontalBlocks;
            this.verticalBlocks = verticalBlocks;
            this.depthBlocks = depthBlocks;

            // This must run before the loop below, because it sets the bounds and cell sizes and
            // allocates the Blocks array that GetBlock uses.
            CalculateBoundaryAndAssignResolutions(pointsList);

            for (int i = 0; i < pointsList.Length; i++)
            {
                // Null entries and points exactly at the origin are skipped, which matches the
                // bounds pass, since that pass also ignores the origin.
                if (pointsList[i] != null && pointsList[i].Position != Vector3.Zero)
                {
                    GetBlock(pointsList[i].Position, Blocks).PointIndicies.Add(i);
                }
            }
        }

        private void CalculateBoundaryAndAssignResolutions(Point3D[] pointList)
        {
            left = float.MaxValue;
            bottom = float.MaxValue;
            near = float.MaxValue;
            right = float.MinValue;
            top = float.MinValue;
            far = float.MinValue;

            foreach (Point3D point in pointList)
            {
                Vector3 position = point.Position;
                if (position == Vector3.Zero)
                {
                    continue;
                }

                if (position.X < left)
                {
                    left = position.X;
                }

                if (position.Y < bottom)
                {
                    bottom = position.Y;
                }

                if (position.Z < near)
                {
                    near = position.Z;
                }

                if (position.X > right)
                {
                    right = position.X;
                }

                if (position.Y > top)
                {
                    top = position.Y;
                }

                if (position.Z > far)
                {
                    far = position.Z;
                }
            }

            // One unit of padding per side keeps every counted point at least one unit inside, so
            // cell offsets are never negative. For example, X from 2 to 8 gives left 1, right 9
            // and width 8; with 4 cells each is 2 wide, and x = 8 maps to floor(7 / 2) = 3, the
            // last cell.
            left--;
            right++;
            bottom--;
            top++;
            near--;
            far++;

            double width = right - left;
            double height = top - bottom;
            double depth = far - near;

            // With a single cell, its size is 1.1 times the padded extent, so the cell reaches
            // past the far bound; with more cells, the extent is divided evenly.
            if (horizontalBlocks == 1)
            {
                horizontalResolution = width * 1.1f;
            }
            else
            {
                horizontalResolution = width / horizontalBlocks;
            }

            if (verticalBlocks == 1)
            {
                verticalResolution = height * 1.1f;
            }
            else
            {
                verticalResolution = height / verticalBlocks;
            }

            if (depthBlocks == 1)
            {
                depthResolution = depth * 1.1f;
            }
            else
            {
                depthResolution = depth / depthBlocks;
            }

            Blocks = new VoxelBlock[horizontalBlocks][][];
            for (int i = 0; i < Blocks.Length; i++)
            {
                Blocks[i] = new VoxelBlock[verticalBlocks][];
                for (int j = 0; j < Blocks[i].Length; j++)
                {
                    Blocks[i][j] = new VoxelBlock[depthBlocks];
                }
            }
        }

        private VoxelBlock GetBlock(Vector3 point, VoxelBlock[][][] blocks)
        {
            int x = (int)System.Math.Floor((point.X - left) / horizontalResolution);
            int y = (int)System.Math.Floor((point.Y - bottom) / verticalResolution);
            int z = (int)System.Math.Floor((point.Z - near) / depthResolution);

            // Only the upper side is clamped: any index past the last cell is pulled back to the
            // last cell.
            x = System.Math.Min(blocks.Length - 1, x);
            y = System.Math.Min(blocks[x].Length - 1, y);
            z = System.Math.Min(blocks[x][y].Length - 1, z);

            if (blocks[x][y][z] is null)
            {
                blocks[x][y][z] = new VoxelBlock();
                // Corners are derived from the indices, so on X the new cell spans left + x * size
                // to left + (x + 1) * size, and likewise on Y and Z.
                Vector3 startCorner = new Vector3((float)(horizontalResolution * x + left), (float)(verticalResolution * y + bottom), (float)(depthResolution * z + near));
                Vector3 endCorner = new Vector3((float)(startCorner.X + horizontalResolution), (float)(startCorner.Y + verticalResolution), (float)(startCorner.Z + depthResolution));

                // Only the X coordinate is checked against the new cell before it is stored.
                if (point.X < startCorner.X || point.X > endCorner.X)
                {
                    throw new System.Exception("Error in make new block");
                }

                blocks[x][y][z].startCorner = startCorner;
                blocks[x][y][z].endCorner = endCorner;

                AllBlocks.Add(blocks[x][y][z]);
            }

            return blocks[x][y][z];
        }

        public double VerticalResolution => verticalResolution;

        public double HorizontalResolution => horizontalResolution;

        public double DepthResolution => depthResolution;

        public int VerticalBlocks => verticalBlocks;

        public int HorizontalBlocks => horizontalBlocks;

        public int DepthBlocks => depthBlocks;

        /// <summary>
        /// The bound properties return the padded values, one unit beyond the outermost counted
        /// points.
        /// </summary>
        public double Left => left;

        public double Right => right;

        public double Bottom => bottom;

        public double Top => top;

        public double Near => near;

        public double Far => far;
        /// <summary>
        /// Resets UseForSelection only on cells in AllBlocks, which after Clean are exactly the
        /// non-empty ones.
        /// </summary>
        public void ClearSelections()
        {
            foreach (VoxelBlock block in AllBlocks)
            {
                block.UseForSelection = false;
            }
        }

        public void Clean()
        {
            // AllBlocks is emptied first and refilled while walking the grid, so afterwards it
            // lists the surviving cells in x, y, z order.
            AllBlocks.Clear();
            for (int i = 0; i < Blocks.Length; i++)
            {
                if (Blocks[i] is null)
                {
                    continue;
                }

                for (int j = 0; j < Blocks[i].Length; j++)
                {
                    if (Blocks[i][j] is null)
                    {
                        continue;
                    }

                    for (int k = 0; k < Blocks[i][j].Length; k++)
                    {
                        VoxelBlock block = Blocks[i][j][k];
                        if (block is null)
                        {
                            continue;
                        }

                        // A cell with no indices is removed from the grid as well as from
                        // AllBlocks.
                        if (block.PointIndicies.Count == 0)
                        {
                            Blocks[i][j][k] = null;
                        }
                        else
                        {
                            AllBlocks.Add(block);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// One grid cell. PointIndicies holds indices into the point array given to the VoxelGrid
    /// constructor, and GetBlock sets the corners.
    /// </summary>
    public class VoxelBlock
    {

        public List<int> PointIndicies = new List<int>();
        public Vector3 median;
        public VoxelBlock Match;
        public bool Overlapping;
        public bool UseForSelection;
        public Vector3 startCorner;
        public Vector3 endCorner;
        private Vector3 center;

        /// <summary>
        /// Computed lazily from the corners and then cached. A zero vector marks the value as not
        /// yet computed, so the corners must be set before the first read, and a cell centered at
        /// the origin recomputes on every read.
        /// </summary>
        public Vector3 Center
        {
            get
            {
                if (center == Vector3.Zero)
                {
                    center = Vector3.Divide(startCorner + endCorner, 2);
                }

                return center;
            }
        }
    }
}
