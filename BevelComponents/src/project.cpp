// Projects: the current scene, its folder of plain files (project.txt, PLY, PNG/JPEG) and the
// archive that packs that folder (ProjectManager_ exports, SceneGraph_Delete).
#include "scene.h"

#include <opencv2/imgcodecs.hpp>
#include <opencv2/imgproc.hpp>

#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <filesystem>
#include <fstream>
#include <set>
#include <sstream>

namespace fs = std::filesystem;

namespace
{
std::atomic<bool> projectChanged{false};

const char* ProjectFile = "project.txt";
const char* ThumbnailFile = "thumbnail.png";
const char* ArchiveHeader = "BevelComponents project archive 1";
const char* StatusNames[] = {"Default", "Selected_Brush", "Selected_Cropped", "Selected_Noisy", "Cleaned"};

// The open project: its scene, the folder its files live in and the archive it saves to.
struct Project
{
    std::recursive_mutex mutex;
    bool made = false;
    SceneGraph* scene = nullptr;
    fs::path folder;
    fs::path archive;
} project;

using Lock = std::lock_guard<std::recursive_mutex>;

fs::path PathOf(const char16_t* text)
{
    return fs::path(ToUtf8(U16(text)));
}

fs::path TempRoot()
{
    return fs::temp_directory_path() / "BevelComponents-projects";
}

// The temp folders that the library made itself live right under TempRoot.
bool IsOwnTempFolder(const fs::path& folder)
{
    std::error_code error;
    return !folder.empty() && fs::weakly_canonical(folder, error).parent_path() == fs::weakly_canonical(TempRoot(), error);
}

bool MakeTempFolder(fs::path& folder)
{
    std::error_code error;
    fs::create_directories(TempRoot(), error);
    std::string pattern = (TempRoot() / "projectXXXXXX").string();
    if (!mkdtemp(pattern.data()))
    {
        return false;
    }
    folder = pattern;
    return true;
}

// A project file is written where its folder exists and no folder has its name.
bool CanCreate(const fs::path& file)
{
    fs::path parent = file.parent_path();
    return !file.filename().empty() && !fs::is_directory(file) && (parent.empty() || fs::is_directory(parent));
}

std::string Trim(const std::string& text)
{
    size_t first = text.find_first_not_of(" \t\r\n");
    size_t last = text.find_last_not_of(" \t\r\n");
    return first == std::string::npos ? std::string() : text.substr(first, last - first + 1);
}

std::string Numbers(const float* values, size_t count)
{
    std::string out;
    char buffer[32];
    for (size_t i = 0; i < count; ++i)
    {
        std::snprintf(buffer, sizeof buffer, "%s%.9g", i ? " " : "", values[i]);
        out += buffer;
    }
    return out;
}

bool ReadNumbers(const std::string& text, float* values, size_t count)
{
    std::istringstream in(text);
    for (size_t i = 0; i < count; ++i)
    {
        if (!(in >> values[i]))
        {
            return false;
        }
    }
    std::string rest;
    return !(in >> rest);
}

// ---- PLY ----

struct PlyProperty
{
    std::string name;
    std::string type;
    std::string countType; // set for a list property
};

struct PlyElement
{
    std::string name;
    size_t count = 0;
    std::vector<PlyProperty> properties;
};

size_t PlySize(const std::string& type)
{
    if (type == "char" || type == "uchar" || type == "int8" || type == "uint8") return 1;
    if (type == "short" || type == "ushort" || type == "int16" || type == "uint16") return 2;
    if (type == "int" || type == "uint" || type == "int32" || type == "uint32" || type == "float" || type == "float32") return 4;
    if (type == "double" || type == "float64") return 8;
    return 0;
}

bool ReadPlyValue(std::istream& in, const std::string& type, int format, double& value)
{
    if (format == 0)
    {
        return static_cast<bool>(in >> value);
    }
    unsigned char bytes[8];
    size_t size = PlySize(type);
    if (!in.read(reinterpret_cast<char*>(bytes), size))
    {
        return false;
    }
    if (format == 2)
    {
        std::reverse(bytes, bytes + size);
    }
    auto as = [&bytes](auto sample) { std::memcpy(&sample, bytes, sizeof sample); return static_cast<double>(sample); };
    if (type == "char" || type == "int8") value = as(int8_t());
    else if (type == "uchar" || type == "uint8") value = as(uint8_t());
    else if (type == "short" || type == "int16") value = as(int16_t());
    else if (type == "ushort" || type == "uint16") value = as(uint16_t());
    else if (type == "int" || type == "int32") value = as(int32_t());
    else if (type == "uint" || type == "uint32") value = as(uint32_t());
    else if (type == "float" || type == "float32") value = as(float());
    else value = as(double());
    return true;
}

// Reads the vertices (x y z, nx ny nz, red green blue, and s t or u v when uvs is given) and the
// faces (fans of vertex_indices, when faces is given) of an ASCII or binary PLY.
uint32_t ReadPly(const fs::path& path, std::vector<Point>& points, std::vector<float>* uvs,
                 std::vector<std::array<int32_t, 3>>* faces)
{
    std::ifstream in(path, std::ios::binary);
    if (!in)
    {
        return File_Read_Error;
    }
    std::string line;
    std::getline(in, line);
    if (Trim(line) != "ply")
    {
        return Pointcloud_Inconsistent_Data;
    }
    int format = -1;
    std::vector<PlyElement> elements;
    while (std::getline(in, line) && Trim(line) != "end_header")
    {
        std::istringstream words(line);
        std::string key;
        words >> key;
        if (key == "format")
        {
            std::string name;
            words >> name;
            format = name == "ascii" ? 0 : name == "binary_little_endian" ? 1 : name == "binary_big_endian" ? 2 : -1;
        }
        else if (key == "element")
        {
            elements.emplace_back();
            words >> elements.back().name >> elements.back().count;
        }
        else if (key == "property" && !elements.empty())
        {
            PlyProperty property;
            words >> property.type;
            if (property.type == "list")
            {
                words >> property.countType >> property.type;
            }
            words >> property.name;
            if (!PlySize(property.type) || (!property.countType.empty() && !PlySize(property.countType)))
            {
                return Pointcloud_Inconsistent_Data;
            }
            elements.back().properties.push_back(property);
        }
    }
    if (format < 0 || !in)
    {
        return Pointcloud_Inconsistent_Data;
    }
    bool hasUVs = false;
    for (const PlyElement& element : elements)
    {
        bool vertex = element.name == "vertex";
        bool face = element.name == "face";
        if (vertex)
        {
            points.assign(element.count, Point{0, 0, 0, 0, 0, 0, 255, 255, 255});
        }
        for (size_t item = 0; item < element.count; ++item)
        {
            float uv[2] = {0, 0};
            for (const PlyProperty& property : element.properties)
            {
                double value;
                if (!property.countType.empty())
                {
                    double count;
                    if (!ReadPlyValue(in, property.countType, format, count))
                    {
                        return Pointcloud_Inconsistent_Data;
                    }
                    std::vector<int32_t> corners;
                    for (int k = 0; k < static_cast<int>(count); ++k)
                    {
                        if (!ReadPlyValue(in, property.type, format, value))
                        {
                            return Pointcloud_Inconsistent_Data;
                        }
                        corners.push_back(static_cast<int32_t>(value));
                    }
                    if (face && faces && (property.name == "vertex_indices" || property.name == "vertex_index"))
                    {
                        for (size_t k = 2; k < corners.size(); ++k)
                        {
                            faces->push_back({corners[0], corners[k - 1], corners[k]});
                        }
                    }
                    continue;
                }
                if (!ReadPlyValue(in, property.type, format, value))
                {
                    return Pointcloud_Inconsistent_Data;
                }
                if (!vertex)
                {
                    continue;
                }
                Point& p = points[item];
                const std::string& n = property.name;
                // Float colours run from 0 to 1, integer ones from 0 to 255.
                float colour = static_cast<float>(PlySize(property.type) >= 4 && property.type.find("int") == std::string::npos ? value * 255 : value);
                if (n == "x") p.x = static_cast<float>(value);
                else if (n == "y") p.y = static_cast<float>(value);
                else if (n == "z") p.z = static_cast<float>(value);
                else if (n == "nx") p.nx = static_cast<float>(value);
                else if (n == "ny") p.ny = static_cast<float>(value);
                else if (n == "nz") p.nz = static_cast<float>(value);
                else if (n == "red") p.r = colour;
                else if (n == "green") p.g = colour;
                else if (n == "blue") p.b = colour;
                else if (n == "s" || n == "u" || n == "texture_u") { uv[0] = static_cast<float>(value); hasUVs = true; }
                else if (n == "t" || n == "v" || n == "texture_v") { uv[1] = static_cast<float>(value); hasUVs = true; }
            }
            if (vertex && uvs)
            {
                uvs->push_back(uv[0]);
                uvs->push_back(uv[1]);
            }
        }
    }
    if (uvs && !hasUVs)
    {
        uvs->clear();
    }
    if (faces)
    {
        for (auto& face : *faces)
        {
            for (int32_t index : face)
            {
                if (index < 0 || index >= static_cast<int32_t>(points.size()))
                {
                    return Pointcloud_Inconsistent_Data;
                }
            }
        }
    }
    return No_Error;
}

// Writes a binary little-endian PLY (the machines this runs on are little-endian).
bool WritePly(const fs::path& path, const std::vector<Point>& points, const std::vector<float>* uvs,
              const std::vector<std::array<int32_t, 3>>* faces)
{
    std::ofstream out(path, std::ios::binary | std::ios::trunc);
    bool withUVs = uvs && uvs->size() == 2 * points.size() && !points.empty();
    out << "ply\nformat binary_little_endian 1.0\nelement vertex " << points.size() << "\n"
        << "property float x\nproperty float y\nproperty float z\n"
        << "property float nx\nproperty float ny\nproperty float nz\n"
        << "property uchar red\nproperty uchar green\nproperty uchar blue\n";
    if (withUVs)
    {
        out << "property float s\nproperty float t\n";
    }
    if (faces)
    {
        out << "element face " << faces->size() << "\nproperty list uchar int vertex_indices\n";
    }
    out << "end_header\n";
    for (size_t i = 0; i < points.size(); ++i)
    {
        const Point& p = points[i];
        out.write(reinterpret_cast<const char*>(&p), 6 * sizeof(float));
        uint8_t colour[3] = {static_cast<uint8_t>(p.r), static_cast<uint8_t>(p.g), static_cast<uint8_t>(p.b)};
        out.write(reinterpret_cast<const char*>(colour), 3);
        if (withUVs)
        {
            out.write(reinterpret_cast<const char*>(uvs->data() + 2 * i), 2 * sizeof(float));
        }
    }
    if (faces)
    {
        for (const auto& face : *faces)
        {
            out.put(3);
            out.write(reinterpret_cast<const char*>(face.data()), 3 * sizeof(int32_t));
        }
    }
    return static_cast<bool>(out);
}

// ---- Images ----

// Reads a PNG or JPEG as 24-bit pixels (B, G, R), rows of width * 3 bytes.
bool ReadImage(const fs::path& path, int& width, int& height, std::vector<uint8_t>& pixels)
{
    cv::Mat image = cv::imread(path.string(), cv::IMREAD_COLOR);
    if (image.empty())
    {
        return false;
    }
    image = image.clone();
    width = image.cols;
    height = image.rows;
    pixels.assign(image.data, image.data + image.total() * 3);
    return true;
}

bool WriteImage(const fs::path& path, int width, int height, const std::vector<uint8_t>& pixels)
{
    cv::Mat image(height, width, CV_8UC3, const_cast<uint8_t*>(pixels.data()));
    return cv::imwrite(path.string(), image);
}

// Decodes an image of any depth to the thumbnail's size, 32 bits (B, G, R, A).
bool DecodeThumbnail(const cv::Mat& encoded, std::vector<uint8_t>& thumbnail)
{
    cv::Mat image = cv::imdecode(encoded, cv::IMREAD_UNCHANGED), bgra;
    if (image.empty() || image.depth() != CV_8U)
    {
        return false;
    }
    int code = image.channels() == 1 ? cv::COLOR_GRAY2BGRA : image.channels() == 3 ? cv::COLOR_BGR2BGRA : -1;
    if (code >= 0)
    {
        cv::cvtColor(image, bgra, code);
    }
    else
    {
        bgra = image;
    }
    if (bgra.cols != ThumbnailWidth || bgra.rows != ThumbnailHeight)
    {
        cv::resize(bgra, bgra, cv::Size(ThumbnailWidth, ThumbnailHeight), 0, 0, cv::INTER_AREA);
    }
    bgra = bgra.clone();
    thumbnail.assign(bgra.data, bgra.data + bgra.total() * 4);
    return true;
}

std::vector<uint8_t> ReadFile(const fs::path& path)
{
    std::ifstream in(path, std::ios::binary);
    return std::vector<uint8_t>(std::istreambuf_iterator<char>(in), std::istreambuf_iterator<char>());
}

// ---- The project folder ----

void WriteStatuses(std::ostream& out, const std::vector<PointStatus>& statuses)
{
    for (int value = 1; value <= static_cast<int>(PointStatus::Cleaned); ++value)
    {
        std::string ranges;
        for (size_t i = 0; i < statuses.size(); ++i)
        {
            if (static_cast<int>(statuses[i]) != value)
            {
                continue;
            }
            size_t last = i;
            while (last + 1 < statuses.size() && static_cast<int>(statuses[last + 1]) == value)
            {
                ++last;
            }
            ranges += " " + std::to_string(i) + (last > i ? "-" + std::to_string(last) : "");
            i = last;
        }
        if (!ranges.empty())
        {
            out << "  status " << StatusNames[value] << ranges << "\n";
        }
    }
}

// Reads "<status name> <index or first-last> ..." into the statuses.
bool ReadStatuses(const std::string& text, std::vector<PointStatus>& statuses)
{
    std::istringstream in(text);
    std::string name, range;
    in >> name;
    auto known = std::find(std::begin(StatusNames), std::end(StatusNames), name);
    if (known == std::end(StatusNames))
    {
        return false;
    }
    auto status = static_cast<PointStatus>(known - std::begin(StatusNames));
    while (in >> range)
    {
        unsigned long first, last;
        char dash;
        std::istringstream parts(range);
        if (!(parts >> first))
        {
            return false;
        }
        last = first;
        if (parts >> dash && (dash != '-' || !(parts >> last)))
        {
            return false;
        }
        if (last < first || last >= statuses.size())
        {
            return false;
        }
        std::fill(statuses.begin() + first, statuses.begin() + last + 1, status);
    }
    return true;
}

void WriteGraphic(std::ostream& out, const char* kind, const Graphic& graphic)
{
    out << kind << " " << graphic.fileName << "\n"
        << "  name " << ToUtf8(graphic.name) << "\n"
        << "  visible " << graphic.visible << "\n"
        << "  aligned " << graphic.aligned << "\n"
        << "  transform " << Numbers(graphic.transform.data(), 16) << "\n";
}

// A file name for a graphic's data that no other graphic and no file in the folder has.
std::string FreeName(const fs::path& folder, std::set<std::string>& taken, const std::string& stem, const std::string& extension)
{
    for (int n = 1;; ++n)
    {
        std::string name = stem + std::to_string(n) + extension;
        if (!taken.count(name) && !fs::exists(folder / name))
        {
            taken.insert(name);
            return name;
        }
    }
}

// Writes the scene into the folder and returns the files that make up the project, project.txt
// first.
uint32_t WriteFolder(SceneGraph& scene, const fs::path& folder, std::vector<std::string>& files)
{
    std::lock_guard<std::recursive_mutex> lock(scene.mutex);
    std::error_code error;
    fs::create_directories(folder, error);
    std::set<std::string> taken;
    std::vector<Graphic*> graphics(scene.clouds.begin(), scene.clouds.end());
    graphics.insert(graphics.end(), scene.meshes.begin(), scene.meshes.end());
    for (Graphic* graphic : graphics)
    {
        if (graphic->fileName.empty() || !taken.insert(graphic->fileName).second)
        {
            graphic->fileName = FreeName(folder, taken, dynamic_cast<Mesh*>(graphic) ? "mesh" : "cloud", ".ply");
        }
    }
    files = {ProjectFile};
    std::ostringstream text;
    text << "# BevelComponents project\nname " << ToUtf8(scene.name) << "\n";
    for (PointCloud* cloud : scene.clouds)
    {
        if (!WritePly(folder / cloud->fileName, cloud->points, nullptr, nullptr))
        {
            return File_Write_Error;
        }
        files.push_back(cloud->fileName);
        WriteGraphic(text, "cloud", *cloud);
        WriteStatuses(text, cloud->statuses);
        for (AcquiredImage& image : cloud->images)
        {
            // Images never change once taken: one already in the folder is kept as it is.
            if (image.fileName.empty() || !fs::exists(folder / image.fileName) || !taken.insert(image.fileName).second)
            {
                image.fileName = FreeName(folder, taken, fs::path(cloud->fileName).stem().string() + "_image", ".png");
                if (!WriteImage(folder / image.fileName, image.width, image.height, image.pixels))
                {
                    return File_Write_Error;
                }
            }
            files.push_back(image.fileName);
            text << "  image " << image.fileName << "\n  camera " << Numbers(image.camera.data(), 21) << "\n";
        }
    }
    for (Mesh* mesh : scene.meshes)
    {
        if (!WritePly(folder / mesh->fileName, mesh->vertices, &mesh->uvs, &mesh->faces))
        {
            return File_Write_Error;
        }
        files.push_back(mesh->fileName);
        WriteGraphic(text, "mesh", *mesh);
        if (!mesh->texture.empty())
        {
            std::string texture = fs::path(mesh->fileName).stem().string() + "_texture.png";
            if (!WriteImage(folder / texture, mesh->textureWidth, mesh->textureHeight, mesh->texture))
            {
                return File_Write_Error;
            }
            files.push_back(texture);
            text << "  texture " << texture << "\n";
        }
    }
    if (scene.thumbnail.size() == static_cast<size_t>(ThumbnailWidth) * ThumbnailHeight * 4)
    {
        cv::Mat thumbnail(ThumbnailHeight, ThumbnailWidth, CV_8UC4, scene.thumbnail.data());
        if (!cv::imwrite((folder / ThumbnailFile).string(), thumbnail))
        {
            return File_Write_Error;
        }
        files.insert(files.begin() + 1, ThumbnailFile);
    }
    std::ofstream out(folder / ProjectFile, std::ios::trunc);
    out << text.str();
    return out ? No_Error : File_Write_Error;
}

// Reads a project folder into the scene (see README for project.txt). Missing files give
// File_Read_Error, a folder without project.txt or a line that is not understood
// SceneGraph_Inconsistent_Data, a bad PLY or status Pointcloud_Inconsistent_Data, a name that
// is not valid Pointcloud_Invalid_Name.
uint32_t ReadFolder(const fs::path& folder, SceneGraph& scene)
{
    if (!fs::is_directory(folder))
    {
        return File_Read_Error;
    }
    std::ifstream in(folder / ProjectFile);
    if (!in)
    {
        return SceneGraph_Inconsistent_Data;
    }
    std::lock_guard<std::recursive_mutex> lock(scene.mutex);
    Graphic* graphic = nullptr;
    PointCloud* cloud = nullptr;
    Mesh* mesh = nullptr;
    AcquiredImage* image = nullptr;
    std::string line;
    while (std::getline(in, line))
    {
        line = Trim(line);
        if (line.empty() || line[0] == '#')
        {
            continue;
        }
        size_t space = line.find_first_of(" \t");
        std::string key = line.substr(0, space);
        std::string value = space == std::string::npos ? std::string() : Trim(line.substr(space));
        fs::path file = folder / value;
        uint32_t result = No_Error;
        if (key == "cloud" || key == "mesh")
        {
            std::u16string stem = FromUtf8(fs::path(value).stem().string());
            if (key == "cloud")
            {
                graphic = cloud = scene.AddPointCloud(stem);
                mesh = nullptr;
                result = ReadPly(file, cloud->points, nullptr, nullptr);
                cloud->statuses.assign(cloud->points.size(), PointStatus::Default);
            }
            else
            {
                graphic = mesh = scene.AddMesh(stem);
                cloud = nullptr;
                result = ReadPly(file, mesh->vertices, &mesh->uvs, &mesh->faces);
            }
            graphic->fileName = value;
            image = nullptr;
        }
        else if (key == "name")
        {
            std::u16string name = FromUtf8(value);
            if (!graphic)
            {
                scene.name = name;
                continue;
            }
            if (!IsNameValid(name))
            {
                return Pointcloud_Invalid_Name;
            }
            graphic->name.clear();
            graphic->name = scene.UniqueName(name);
        }
        else if (graphic && (key == "visible" || key == "aligned") && (value == "0" || value == "1"))
        {
            (key == "visible" ? graphic->visible : graphic->aligned) = value == "1";
        }
        else if (graphic && key == "transform")
        {
            result = ReadNumbers(value, graphic->transform.data(), 16) ? No_Error : SceneGraph_Inconsistent_Data;
        }
        else if (cloud && key == "status")
        {
            result = ReadStatuses(value, cloud->statuses) ? No_Error : Pointcloud_Inconsistent_Data;
        }
        else if (cloud && key == "image")
        {
            cloud->images.emplace_back();
            image = &cloud->images.back();
            image->fileName = value;
            result = ReadImage(file, image->width, image->height, image->pixels) ? No_Error : File_Read_Error;
        }
        else if (image && key == "camera")
        {
            result = ReadNumbers(value, image->camera.data(), 21) ? No_Error : SceneGraph_Inconsistent_Data;
        }
        else if (mesh && key == "texture")
        {
            result = ReadImage(file, mesh->textureWidth, mesh->textureHeight, mesh->texture) ? No_Error : File_Read_Error;
        }
        else
        {
            result = SceneGraph_Inconsistent_Data;
        }
        if (result != No_Error)
        {
            return result;
        }
    }
    std::vector<uint8_t> thumbnail = ReadFile(folder / ThumbnailFile);
    if (!thumbnail.empty() && !DecodeThumbnail(cv::Mat(1, static_cast<int>(thumbnail.size()), CV_8U, thumbnail.data()), scene.thumbnail))
    {
        return SceneGraph_Inconsistent_Data;
    }
    return No_Error;
}

// ---- The archive: a header line, then for each file "file <size> <name>", its bytes and a
// line break, then "end". ----

uint32_t Pack(const fs::path& folder, const std::vector<std::string>& files, const fs::path& archive)
{
    fs::path partial = archive.string() + ".partial";
    {
        std::ofstream out(partial, std::ios::binary | std::ios::trunc);
        out << ArchiveHeader << "\n";
        for (const std::string& name : files)
        {
            std::vector<uint8_t> bytes = ReadFile(folder / name);
            out << "file " << bytes.size() << " " << name << "\n";
            out.write(reinterpret_cast<const char*>(bytes.data()), bytes.size());
            out << "\n";
        }
        out << "end\n";
        if (!out)
        {
            return File_Write_Error;
        }
    }
    std::error_code error;
    fs::rename(partial, archive, error);
    return error ? File_Write_Error : No_Error;
}

// Calls found(name, bytes) for each file of the archive until it returns false.
uint32_t ReadArchive(const fs::path& archive, const std::function<bool(const std::string&, std::vector<uint8_t>&)>& found)
{
    if (!fs::is_regular_file(archive))
    {
        return File_Read_Error;
    }
    std::ifstream in(archive, std::ios::binary);
    std::string line;
    if (!std::getline(in, line) || line != ArchiveHeader)
    {
        return SceneGraph_Inconsistent_Data;
    }
    while (std::getline(in, line) && line != "end")
    {
        std::istringstream words(line);
        std::string key, name;
        size_t size = 0;
        words >> key >> size;
        std::getline(words, name);
        name = Trim(name);
        std::vector<uint8_t> bytes(size);
        if (key != "file" || name.empty() || name.find('/') != std::string::npos || name == ".." ||
            !in.read(reinterpret_cast<char*>(bytes.data()), size) || in.get() != '\n')
        {
            return SceneGraph_Inconsistent_Data;
        }
        if (!found(name, bytes))
        {
            return No_Error;
        }
    }
    return line == "end" ? No_Error : SceneGraph_Inconsistent_Data;
}

// Reads one file of the archive; bytes stays empty when the archive has no such file.
uint32_t ReadArchiveFile(const fs::path& archive, const std::string& wanted, std::vector<uint8_t>& bytes)
{
    return ReadArchive(archive, [&](const std::string& name, std::vector<uint8_t>& data) {
        if (name == wanted)
        {
            bytes.swap(data);
        }
        return name != wanted;
    });
}

// Makes the scene the project's, and deletes the scene and own temp folder that it replaces.
// Undo must not reach the graphics of a scene that is gone; delete commands free the graphics
// they hold.
void Open(SceneGraph* scene, const fs::path& folder, const fs::path& archive)
{
    SceneGraph* old;
    fs::path oldFolder;
    {
        Lock lock(project.mutex);
        old = project.scene;
        oldFolder = project.folder;
        project.scene = scene;
        project.folder = folder;
        project.archive = archive;
        project.made = true;
    }
    ClearCommands();
    delete old;
    std::error_code error;
    if (oldFolder != folder && IsOwnTempFolder(oldFolder))
    {
        fs::remove_all(oldFolder, error);
    }
    projectChanged = false;
}

uint32_t Load(const fs::path& folder, const fs::path& archive, const std::u16string& fallbackName, SceneGraph** out)
{
    auto scene = new SceneGraph();
    uint32_t result = ReadFolder(folder, *scene);
    if (result != No_Error)
    {
        delete scene;
        return result;
    }
    if (scene->name.empty())
    {
        scene->name = fallbackName;
    }
    Open(scene, folder, archive);
    *out = scene;
    return No_Error;
}

uint32_t Save(const fs::path& archive)
{
    Lock lock(project.mutex);
    if (!project.scene)
    {
        return SceneGraph_NoSceneGraph;
    }
    if (project.folder.empty() && !MakeTempFolder(project.folder))
    {
        return File_Creation_Error;
    }
    std::vector<std::string> files;
    uint32_t result = WriteFolder(*project.scene, project.folder, files);
    if (result == No_Error && !archive.empty())
    {
        result = Pack(project.folder, files, archive);
    }
    if (result == No_Error)
    {
        project.archive = archive;
        projectChanged = false;
    }
    return result;
}

// What Windows' SAFEARRAY of BSTR looks like, for GetTemporarySavedProjectsList.
struct SafeArrayBound
{
    uint32_t elements;
    int32_t lowerBound;
};

struct SafeArray
{
    uint16_t dimensions;
    uint16_t features;
    uint32_t elementSize;
    uint32_t locks;
    void* data;
    SafeArrayBound bounds[1];
};
}

void MarkProjectChanged()
{
    projectChanged = true;
}

// The manager is the one open project; it starts with an empty scene and no files.
BEVEL_API void* ProjectManager_Instance()
{
    Lock lock(project.mutex);
    if (!project.made)
    {
        project.made = true;
        project.scene = new SceneGraph();
    }
    return &project;
}

BEVEL_API void* ProjectManager_DeleteInstance()
{
    Open(nullptr, fs::path(), fs::path());
    Lock lock(project.mutex);
    project.made = false;
    return nullptr;
}

BEVEL_API SceneGraph* ProjectManager_GetSceneGraph()
{
    Lock lock(project.mutex);
    return project.scene;
}

BEVEL_API int32_t ProjectManager_Thumbnail_Width()
{
    return ThumbnailWidth;
}

BEVEL_API int32_t ProjectManager_Thumbnail_Height()
{
    return ThumbnailHeight;
}

// A new, empty project that saves to filePath, with a temp folder of its own; the caller saves it.
BEVEL_API uint32_t ProjectManager_CreateProject(const char16_t* filePath, const char16_t* projectName, SceneGraph** out)
{
    fs::path archive = PathOf(filePath);
    fs::path folder;
    if (!CanCreate(archive) || !MakeTempFolder(folder))
    {
        return File_Creation_Error;
    }
    auto scene = new SceneGraph();
    scene->name = U16(projectName);
    Open(scene, folder, archive);
    projectChanged = true;
    *out = scene;
    return No_Error;
}

BEVEL_API uint32_t ProjectManager_LoadProject(const char16_t* filePath, SceneGraph** out)
{
    fs::path archive = PathOf(filePath);
    fs::path folder;
    if (!fs::is_regular_file(archive))
    {
        return File_Read_Error;
    }
    if (!MakeTempFolder(folder))
    {
        return File_Creation_Error;
    }
    uint32_t result = ReadArchive(archive, [&folder](const std::string& name, std::vector<uint8_t>& bytes) {
        std::ofstream file(folder / name, std::ios::binary);
        file.write(reinterpret_cast<const char*>(bytes.data()), bytes.size());
        return static_cast<bool>(file);
    });
    if (result == No_Error)
    {
        result = Load(folder, archive, FromUtf8(archive.stem().string()), out);
    }
    if (result != No_Error)
    {
        std::error_code error;
        fs::remove_all(folder, error);
    }
    return result;
}

// Opens a project folder where it is; it saves there, and to an archive once given a path.
BEVEL_API uint32_t ProjectManager_LoadProjectFromTempFolder(const char16_t* folderPath, SceneGraph** out)
{
    fs::path folder = fs::absolute(PathOf(folderPath)).lexically_normal();
    if (folder.filename().empty())
    {
        folder = folder.parent_path();
    }
    return Load(folder, fs::path(), FromUtf8(folder.filename().string()), out);
}

BEVEL_API uint32_t ProjectManager_UnloadProject()
{
    bool open;
    {
        Lock lock(project.mutex);
        open = project.scene || !project.folder.empty();
    }
    Open(nullptr, fs::path(), fs::path());
    return open ? No_Error : SceneGraph_NoSceneGraph;
}

// Writes the project's folder and packs it into its archive (only the folder when it has none).
BEVEL_API uint32_t ProjectManager_SaveProject()
{
    Lock lock(project.mutex);
    return Save(project.archive);
}

BEVEL_API uint32_t ProjectManager_SaveProjectToNewFolder(const char16_t* filePath)
{
    fs::path archive = PathOf(filePath);
    return CanCreate(archive) ? Save(archive) : File_Creation_Error;
}

BEVEL_API int32_t ProjectManager_ProjectNeedSaving()
{
    return projectChanged;
}

BEVEL_API int32_t ProjectManager_HasArchivePath()
{
    Lock lock(project.mutex);
    return !project.archive.empty();
}

BEVEL_API void ProjectManager_GetCurrentFilePath(char16_t** path)
{
    Lock lock(project.mutex);
    *path = AllocBStr(FromUtf8(project.archive.string()));
}

BEVEL_API void ProjectManager_GetTempFolderPath(char16_t** path)
{
    Lock lock(project.mutex);
    *path = AllocBStr(FromUtf8(project.folder.string()));
}

BEVEL_API uint32_t ProjectManager_ExtractThumbnailFromProjectFile(const char16_t* filePath, uint8_t* pixels)
{
    std::vector<uint8_t> bytes, thumbnail;
    uint32_t result = ReadArchiveFile(PathOf(filePath), ThumbnailFile, bytes);
    if (result != No_Error)
    {
        return result;
    }
    // A project saved without a thumbnail gives a transparent one, as SceneGraph_GetThumbnail does.
    if (bytes.empty())
    {
        std::memset(pixels, 0, static_cast<size_t>(ThumbnailWidth) * ThumbnailHeight * 4);
        return No_Error;
    }
    if (!DecodeThumbnail(cv::Mat(1, static_cast<int>(bytes.size()), CV_8U, bytes.data()), thumbnail))
    {
        return SceneGraph_Inconsistent_Data;
    }
    std::memcpy(pixels, thumbnail.data(), thumbnail.size());
    return No_Error;
}

BEVEL_API uint32_t ProjectManager_ExtractProjectNameFromProjectFile(const char16_t* filePath, char16_t** name)
{
    fs::path archive = PathOf(filePath);
    std::vector<uint8_t> bytes;
    uint32_t result = ReadArchiveFile(archive, ProjectFile, bytes);
    if (result == No_Error && bytes.empty())
    {
        result = SceneGraph_Inconsistent_Data;
    }
    std::string found = archive.stem().string();
    std::istringstream text(std::string(bytes.begin(), bytes.end()));
    std::string line;
    while (std::getline(text, line))
    {
        line = Trim(line);
        if (line.rfind("cloud", 0) == 0 || line.rfind("mesh", 0) == 0)
        {
            break;
        }
        if (line.rfind("name ", 0) == 0)
        {
            found = Trim(line.substr(5));
        }
    }
    *name = AllocBStr(result == No_Error ? FromUtf8(found) : std::u16string());
    return result;
}

// The project folders left in the temp root (by a session that ended without unloading), other
// than the open project's, at most length of them, as a SAFEARRAY of BSTR.
BEVEL_API uint32_t ProjectManager_GetTemporarySavedProjectsList(SafeArray** list, int32_t length)
{
    std::vector<std::u16string> folders;
    std::error_code error;
    fs::path open;
    {
        Lock lock(project.mutex);
        open = project.folder;
    }
    for (auto& entry : fs::directory_iterator(TempRoot(), error))
    {
        if (static_cast<int32_t>(folders.size()) < length && entry.path() != open && fs::exists(entry.path() / ProjectFile))
        {
            folders.push_back(FromUtf8(entry.path().string()));
        }
    }
    auto array = static_cast<SafeArray*>(std::calloc(1, sizeof(SafeArray)));
    auto items = static_cast<char16_t**>(std::calloc(folders.size() + 1, sizeof(char16_t*)));
    for (size_t i = 0; i < folders.size(); ++i)
    {
        items[i] = AllocBStr(folders[i]);
    }
    array->dimensions = 1;
    array->features = 0x0100; // FADF_BSTR
    array->elementSize = sizeof(char16_t*);
    array->data = items;
    array->bounds[0] = {static_cast<uint32_t>(folders.size()), 0};
    *list = array;
    return No_Error;
}

BEVEL_API void SceneGraph_Delete(SceneGraph* scene)
{
    {
        Lock lock(project.mutex);
        if (project.scene == scene)
        {
            project.scene = nullptr;
        }
    }
    ClearCommands();
    delete scene;
}
