// The native mesh, camera path, frame and intrinsics holders, and the OBJ export of a mesh.
#include "bevel.h"

#include <cstring>
#include <fstream>
#include <map>

#include <opencv2/calib3d.hpp>

namespace bevel
{

void CameraPath::Add(const float* rvec, const float* tvec)
{
    cv::Matx33d rotation;
    cv::Rodrigues(cv::Vec3d(rvec[0], rvec[1], rvec[2]), rotation);
    rotations.push_back(rotation);
    translations.emplace_back(tvec[0], tvec[1], tvec[2]);
}

}

using namespace bevel;

BEVEL_API Mesh* Mesh_LoadMesh(const float* vertices, int32_t vertexCount, const int32_t* faces, int32_t faceCount,
    const float* uvs, int32_t uvCount, const int32_t* textureIds, int32_t textureIdCount)
{
    Mesh* mesh = new Mesh();
    mesh->vertices.assign(vertices, vertices + 9 * static_cast<size_t>(vertexCount));
    mesh->faces.assign(faces, faces + 3 * static_cast<size_t>(faceCount));
    mesh->uvs.assign(uvs, uvs + 6 * static_cast<size_t>(uvCount));
    mesh->textureIds.assign(textureIds, textureIds + textureIdCount);
    // Faces without an id or UVs are untextured.
    mesh->textureIds.resize(faceCount, -1);
    mesh->uvs.resize(6 * static_cast<size_t>(faceCount), 0.0f);
    return mesh;
}

BEVEL_API void Mesh_Delete(Mesh* mesh)
{
    delete mesh;
}

// Writes folder/name.obj and folder/name.mtl, one material a texture (texture_0, ...) whose map_Kd
// is the given texture; faces with a texture id outside the list are untextured.
BEVEL_API void MeshExporter_ExportObj(const Mesh* mesh, const char* folder, const char* name, const char** textures,
    int32_t textureCount)
{
    std::string base = std::string(folder) + "/" + name;
    std::ofstream mtl(base + ".mtl");
    for (int32_t t = 0; t < textureCount; ++t)
    {
        mtl << "newmtl texture_" << t << "\nKa 1 1 1\nKd 1 1 1\nmap_Kd " << textures[t] << "\n\n";
    }
    std::ofstream obj(base + ".obj");
    obj.precision(9);
    obj << "mtllib " << name << ".mtl\n";
    for (size_t i = 0; i < mesh->VertexCount(); ++i)
    {
        const float* v = &mesh->vertices[9 * i];
        obj << "v " << v[0] << ' ' << v[1] << ' ' << v[2] << '\n';
    }
    for (size_t i = 0; i < mesh->VertexCount(); ++i)
    {
        const float* v = &mesh->vertices[9 * i];
        obj << "vn " << v[3] << ' ' << v[4] << ' ' << v[5] << '\n';
    }
    // Faces by material, the untextured ones (-1) first; each textured corner gets its own vt.
    std::map<int32_t, std::vector<size_t>> groups;
    for (size_t f = 0; f < mesh->FaceCount(); ++f)
    {
        int32_t id = mesh->textureIds[f];
        groups[id >= 0 && id < textureCount ? id : -1].push_back(f);
    }
    size_t uvIndex = 0;
    for (const auto& group : groups)
    {
        if (group.first >= 0)
        {
            obj << "usemtl texture_" << group.first << '\n';
            for (size_t f : group.second)
            {
                for (int c = 0; c < 3; ++c)
                {
                    obj << "vt " << mesh->uvs[6 * f + 2 * c] << ' ' << mesh->uvs[6 * f + 2 * c + 1] << '\n';
                }
            }
        }
        for (size_t f : group.second)
        {
            obj << 'f';
            for (int c = 0; c < 3; ++c)
            {
                int32_t v = mesh->faces[3 * f + c] + 1;
                if (group.first >= 0)
                {
                    obj << ' ' << v << '/' << ++uvIndex << '/' << v;
                }
                else
                {
                    obj << ' ' << v << "//" << v;
                }
            }
            obj << '\n';
        }
    }
}

// rvecs and tvecs: three floats a camera each.
BEVEL_API CameraPath* CameraPath_LoadVecs(const float* rvecs, const float* tvecs, int32_t count)
{
    CameraPath* path = new CameraPath();
    for (int32_t i = 0; i < count; ++i)
    {
        path->Add(rvecs + 3 * i, tvecs + 3 * i);
    }
    return path;
}

// Six floats a camera: rotation vector, then translation.
BEVEL_API CameraPath* CameraPath_LoadVecFromCameraParameters(const float* poses, int32_t count)
{
    CameraPath* path = new CameraPath();
    for (int32_t i = 0; i < count; ++i)
    {
        path->Add(poses + 6 * i, poses + 6 * i + 3);
    }
    return path;
}

BEVEL_API void CameraPath_Delete(CameraPath* path)
{
    delete path;
}

// Copies frameCount 24-bit bitmaps, given as an array of their Scan0 pointers.
BEVEL_API FramesVector* FramesVector_LoadFrames(const uint8_t* const* images, int32_t frameCount, int32_t width,
    int32_t height)
{
    FramesVector* frames = new FramesVector();
    for (int32_t i = 0; i < frameCount; ++i)
    {
        frames->push_back(WrapPixels(images[i], width, height, 3, BitmapStride(width)).clone());
    }
    return frames;
}

BEVEL_API void FramesVector_Delete(FramesVector* frames)
{
    delete frames;
}

// Twelve floats a camera, in the order of LoadCameraCalibration.
BEVEL_API CameraIntrinsics* CameraIntrinsicsWrapper_Load(const float* intrinsics, int32_t count)
{
    CameraIntrinsics* cameras = new CameraIntrinsics();
    for (int32_t i = 0; i < count; ++i)
    {
        cameras->push_back(CameraModel::FromFloats(intrinsics + 12 * i));
    }
    return cameras;
}

BEVEL_API void CameraIntrinsics_Delete(CameraIntrinsics* cameras)
{
    delete cameras;
}
