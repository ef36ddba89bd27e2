/*
 * Textures a mesh from the camera images held by point clouds. The constructor registers the task
 * with MFTaskManager and creates the blender, SetData must then supply the mesh and clouds, and
 * Join runs Texture on the calling thread before unregistering. Texture converts vertices and
 * faces into the blender's types, writes every acquired image to a temporary texturing folder
 * along with its camera pose and lens parameters, calls Blend, and writes the returned per-face
 * UVs and texture image back onto the mesh. Stop requests cancellation through the blender, and
 * Texture checks for it between stages. The temporary folder is removed on success and when Blend
 * throws or returns null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FENVOTRO.Util;
using FENVOTRO.Util.Primitives;

namespace BrivaNix
{
    public class TexturingTask : IMFTask
    {

        #region Private Fields

        /// <summary>
        /// The Point clouds to use to texture
        /// </summary>
        private IEnumerable<PointCloud> pointClouds;

        /// <summary>
        /// The mesh on which to place the textures
        /// </summary>
        private Mesh mesh;

        /// <summary>
        /// The texture blender, it does all the texturing work
        /// </summary>
        private fenvotro.TextureBlender textureBlender;

        /// <summary>
        /// Whether Join has been called, in which case Join unregisters the task
        /// </summary>
        private bool hasJoined;

        #endregion

        /// <summary>
        /// Sets up the class
        /// </summary>
        public TexturingTask()
        {
            // Registering here means every constructed task has to reach Join or Stop later,
            // because those are the only places that unregister it.
            MFTaskManager.RegisterCurrentTask(this);
            textureBlender = new fenvotro.TextureBlender();
        }

        /// <summary>
        /// Configures the task
        /// </summary>
        /// <param name="mesh">The mesh on which to place the textures</param>
        /// <param name="pointClouds">The Point clouds to use to texture</param>
        public void SetData(Mesh mesh, IEnumerable<PointCloud> pointClouds)
        {
            this.mesh = mesh;
            this.pointClouds = pointClouds;
        }

        /// <summary>
        /// Runs in the foreground and will block the calling thread until the task is complete
        /// </summary>
        /// <returns>Error code</returns>
        public BrivaNixErrorCode Join()
        {
            // Set before the work starts, so a Stop that arrives while Texture runs does not
            // unregister; Join does that afterwards.
            hasJoined = true;
            BrivaNixErrorCode ret = Texture(this.mesh, this.pointClouds);

            // With the blender dropped, any later Stop skips CancelTexturing through the
            // null-conditional call.
            textureBlender = null;

            MFTaskManager.UnregisterTask(this);

            return ret;
        }

        /// <summary>
        /// Stops the Texturing Task
        /// </summary>
        public void Stop()
        {
            // This only signals the blender; Texture notices it at its next IsCancelled check and
            // returns MFTask_TaskCancelled.
            textureBlender?.CancelTexturing();

            // If Join never ran, this is the only place the task is unregistered; once Join has
            // started, Join does it instead.
            if (!hasJoined)
            {
                MFTaskManager.UnregisterTask(this);
            }
        }

        // Texturing function
        private BrivaNixErrorCode Texture(Mesh mesh, IEnumerable<PointCloud> pointClouds)
        {
            if (textureBlender.IsCancelled())
            {
                return BrivaNixErrorCode.MFTask_TaskCancelled;
            }

            int i;

            string dataDir = ProjectManager.Instance.TempFolderPath;
            // Without the project's temp folder there is nowhere to stage images, so texturing
            // fails before any work is done.
            if (!Directory.Exists(dataDir))
            {
                return BrivaNixErrorCode.MFTask_TexturingFailed;
            }

            string texturingDir = dataDir + "/texturing";
            if (!Directory.Exists(texturingDir))
            {
                Directory.CreateDirectory(texturingDir);
            }
            else
            {
                // An existing folder is reused. Files named by image index are overwritten, and on
                // success the whole folder is deleted, including anything else it holds.
                Logger.Log("Texture Directory already exists", LogLevel.Warning);
            }

            // Vertices are copied into the blender's vector type in the same order, so the face
            // indices below still point at the right vertices.
            int vertexCount = mesh.VerticesCount;
            Point3D[] vertexPointArray = mesh.Vertices;
            fenvotro.Vector3f[] vertices = new fenvotro.Vector3f[vertexCount];
            for (i = 0; i < vertexCount; i++)
            {
                vertices[i] = new fenvotro.Vector3f
                {
                    x = vertexPointArray[i].x,
                    y = vertexPointArray[i].y,
                    z = vertexPointArray[i].z
                };
            }

            int faceCount = mesh.FacesCount;
            Triangle[] faceTriangleArray = mesh.Faces;
            fenvotro.PolyFace[] faces = new fenvotro.PolyFace[faceCount];
            int j;
            for (j = 0; j < faceCount; j++)
            {
                // A and B are swapped, which reverses the winding passed to the blender; the UV
                // loop below swaps them back.
                fenvotro.PolyFace face = new fenvotro.PolyFace
                {
                    aVertIndex = faceTriangleArray[j].B.Index,
                    bVertIndex = faceTriangleArray[j].A.Index,
                    cVertIndex = faceTriangleArray[j].C.Index
                };
                faces[j] = face;
            }

            // imagesCount sizes the array and bounds the loop over images, so each cloud's
            // AcquiredImagesCount must equal the length of its AcquiredImages.
            int imagesCount = pointClouds.Sum((a) => a.AcquiredImagesCount);
            List<ImageWithCameraInfo> images = new List<ImageWithCameraInfo>();
            foreach (PointCloud pointCloud in pointClouds)
            {
                images.AddRange(pointCloud.AcquiredImages);
            }

            {
                fenvotro.TextureData[] imageArray = new fenvotro.TextureData[imagesCount];
                int k;
                for (k = 0; k < imagesCount; k++)
                {
                    // Checked once per image so that a Stop during a long write loop returns
                    // promptly; any files already written stay in the folder.
                    if (textureBlender.IsCancelled())
                    {
                        return BrivaNixErrorCode.MFTask_TaskCancelled;
                    }

                    // The raw bytes are copied in one block from Scan0, so Image must already use
                    // the bitmap's row stride. Each 24bpp row is padded to a multiple of four
                    // bytes: width 1001 gives 3003 bytes, padded to 3004.
                    Bitmap bitmap = new Bitmap(images[k].Width, images[k].Height, PixelFormat.Format24bppRgb);
                    BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);

                    Marshal.Copy(images[k].Image, 0, bitmapData.Scan0, images[k].Image.Length);

                    bitmap.UnlockBits(bitmapData);

                    // Rotate180FlipX is the same as a vertical flip, so the row order is reversed
                    // before the file is written.
                    bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                    // The file name comes from the index k, and the same path goes into ImageFile
                    // so the blender can find the file.
                    bitmap.Save(texturingDir + "/" + k + ".bmp", ImageFormat.Jpeg);
                    bitmap.Dispose();

                    // Each entry pairs the written file with that image's camera pose and
                    // intrinsics, at the same index as the file name.
                    imageArray[k] = new fenvotro.TextureData
                    {
                        CameraPosition = new fenvotro.Vector3f
                        {
                            x = images[k].CameraPosition.X,
                            y = images[k].CameraPosition.Y,
                            z = images[k].CameraPosition.Z
                        },
                        CameraNormal = new fenvotro.Vector3f
                        {
                            x = images[k].CameraNormal.X,
                            y = images[k].CameraNormal.Y,
                            z = images[k].CameraNormal.Z
                        },
                        CameraUp = new fenvotro.Vector3f
                        {
                            x = images[k].CameraUp.X,
                            y = images[k].CameraUp.Y,
                            z = images[k].CameraUp.Z
                        },
                        ImageFile = texturingDir + "/" + k + ".bmp",
                        fx = images[k].Fx,
                        fy = images[k].Fy,
                        cx = images[k].Cx,
                        cy = images[k].Cy,
                        k1 = images[k].K1,
                        k2 = images[k].K2,
                        p1 = images[k].P1,
                        p2 = images[k].P2,
                        k3 = images[k].K3,
                        k4 = images[k].K4,
                        k5 = images[k].K5,
                        k6 = images[k].K6
                    };
                }

                if (textureBlender.IsCancelled())
                {
                    return BrivaNixErrorCode.MFTask_TaskCancelled;
                }

                fenvotro.FinishedObj textureResult;
                try
                {
                    // The result supplies faces with UV indices, the uvs they point to, and the
                    // texture's width, height and pixel bytes, all of which are read below.
                    textureResult = textureBlender.Blend(1280, 960, vertices, faces, imageArray, texturingDir);
                }
                catch (Exception e)
                {
                    // Any exception becomes MFTask_TexturingFailed once the staging folder has
                    // been removed.
                    Console.WriteLine(e.Message);

                    // Clean up after ourselves
                    DirectoryInfo di = new DirectoryInfo(texturingDir);
                    di.Delete(true);

                    return BrivaNixErrorCode.MFTask_TexturingFailed;
                }

                // A null result is reported as a cancellation rather than a failure, again after
                // the folder is removed.
                if (null == textureResult)
                {
                    // Clean up after ourselves
                    DirectoryInfo di = new DirectoryInfo(texturingDir);
                    di.Delete(true);

                    return BrivaNixErrorCode.MFTask_TaskCancelled;
                }

                // This late cancellation check returns without deleting the folder, unlike the two
                // paths above.
                if (textureBlender.IsCancelled())
                {
                    return BrivaNixErrorCode.MFTask_TaskCancelled;
                }

                // Each face takes three UV pairs, or six floats, whether or not faces share uvs.
                float[] uv = new float[textureResult.faces.Length * 6];

                // Face j fills slots 6j to 6j+5. For j = 2 that is uv[12..17], holding the UVs of
                // the blender's b, a and c corners, which are the mesh's A, B and C after the
                // earlier swap.
                for (j = 0; j < textureResult.faces.Length; j++)
                {
                    uv[6 * j + 0] = textureResult.uvs[textureResult.faces[j].bUvIndex].x;
                    uv[6 * j + 1] = textureResult.uvs[textureResult.faces[j].bUvIndex].y;
                    uv[6 * j + 2] = textureResult.uvs[textureResult.faces[j].aUvIndex].x;
                    uv[6 * j + 3] = textureResult.uvs[textureResult.faces[j].aUvIndex].y;
                    uv[6 * j + 4] = textureResult.uvs[textureResult.faces[j].cUvIndex].x;
                    uv[6 * j + 5] = textureResult.uvs[textureResult.faces[j].cUvIndex].y;
                }

                mesh.UpdateUVs(uv);

                // The texture bitmap is filled from textureData in one block, so that data must
                // match the 24bpp row stride for textureWidth.
                Bitmap texture = new Bitmap(textureResult.textureWidth, textureResult.textureHeight, PixelFormat.Format24bppRgb);
                BitmapData textureBitmapData = texture.LockBits(new Rectangle(0, 0, texture.Width, texture.Height), ImageLockMode.WriteOnly, texture.PixelFormat);

                Marshal.Copy(textureResult.textureData, 0, textureBitmapData.Scan0, textureResult.textureData.Length);

                texture.UnlockBits(textureBitmapData);

                // The same vertical flip as for the input images, applied before the mesh receives
                // the texture.
                texture.RotateFlip(RotateFlipType.Rotate180FlipX);
                mesh.UpdateTexture(texture);
                texture.Dispose();

                // Clean up after ourselves and delete all files
                DirectoryInfo directoryInfo = new DirectoryInfo(texturingDir);
                // The recursive delete removes every staged image and anything else left in the
                // folder.
                directoryInfo.Delete(true);

                return BrivaNixErrorCode.No_Error;
            }
        }
    }
}
