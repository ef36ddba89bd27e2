// Shared by every area of BevelComponents: the export macro and the string conversions that
// the managed side's marshalling needs.
#pragma once

#include <cstdint>
#include <string>

#define BEVEL_API extern "C" __attribute__((visibility("default")))

// A string handed back as [MarshalAs(UnmanagedType.BStr)]: Mono frees it with free() on the
// address 4 bytes before the pointer, where the byte length is kept.
char16_t* AllocBStr(const std::u16string& text);

// CharSet.Unicode strings arrive as UTF-16; the file system takes UTF-8.
std::u16string U16(const char16_t* text);
std::string ToUtf8(const std::u16string& text);
std::u16string FromUtf8(const std::string& text);
