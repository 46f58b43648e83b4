/*
 * Stand-in of ole32.dll's CoCreateInstance for Mono on Linux (found as libole32.so through
 * LD_LIBRARY_PATH). For the CLSID of WebBBSClass it loads the stand-in control (LanneNex.dll)
 * from this library's own folder and hands back the IUnknown of a new one; any other CLSID
 * is not registered.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>

#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)

/* B968D558-706C-4F08-8FCA-C8F6C0BDF019 as it lies in memory */
static const unsigned char WebBBSClassId[16] = {
	0x58, 0xD5, 0x68, 0xB9, 0x6C, 0x70, 0x08, 0x4F,
	0x8F, 0xCA, 0xC8, 0xF6, 0xC0, 0xBD, 0xF0, 0x19
};

int CoCreateInstance(const void *clsid, void *outer, unsigned int context, const void *iid, void **result)
{
	Dl_info self;
	char folder[4096];
	char path[4200];
	MonoAssembly *assembly;
	MonoClass *klass;
	MonoMethod *create;
	MonoObject *exception = NULL;
	MonoObject *unknown;

	*result = NULL;
	if (memcmp(clsid, WebBBSClassId, sizeof WebBBSClassId) != 0)
		return REGDB_E_CLASSNOTREG;

	if (!dladdr((void *)CoCreateInstance, &self))
		return E_FAIL;
	snprintf(folder, sizeof folder, "%s", self.dli_fname);
	snprintf(path, sizeof path, "%s/LanneNex.dll", dirname(folder));

	assembly = mono_domain_assembly_open(mono_domain_get(), path);
	if (!assembly)
		return REGDB_E_CLASSNOTREG;
	klass = mono_class_from_name(mono_assembly_get_image(assembly), "LanneNex", "WebBBSControl");
	create = klass ? mono_class_get_method_from_name(klass, "Create", 0) : NULL;
	if (!create)
		return REGDB_E_CLASSNOTREG;

	unknown = mono_runtime_invoke(create, NULL, NULL, &exception);
	if (exception || !unknown)
		return E_FAIL;
	*result = *(void **)mono_object_unbox(unknown);
	return S_OK;
}
