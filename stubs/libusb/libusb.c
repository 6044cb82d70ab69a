/*
 * Stand-in for libusb-1.0, for the tests and a machine without a uDMX interface. It exports only the
 * functions UdmxOutput binds. It holds one uDMX (16c0:05dc): opening those ids gives a handle, any
 * other ids none. Each control transfer is taken whole and appended as a line
 * "request value index byte byte ..." (decimal) to the file that the environment variable
 * DORVIVEX_UDMX_LOG names (no variable: the transfer is taken and not kept).
 * Build: gcc -shared -fPIC -Wl,-soname,libusb-1.0.so.0 -o stubs/libusb/libusb-1.0.so.0 stubs/libusb/libusb.c
 * Use: LD_LIBRARY_PATH=$PWD/stubs/libusb, then a uDMX route in the Connections window.
 */
#include <stdio.h>
#include <stdlib.h>

typedef struct libusb_context libusb_context;
typedef struct libusb_device_handle libusb_device_handle;

#define NO_DEVICE (-4)

static int context, device;

int libusb_init(libusb_context **ctx)
{
    if (ctx) *ctx = (libusb_context *)&context;
    return 0;
}

void libusb_exit(libusb_context *ctx) { (void)ctx; }

libusb_device_handle *libusb_open_device_with_vid_pid(libusb_context *ctx, unsigned short vid, unsigned short pid)
{
    (void)ctx;
    return vid == 0x16c0 && pid == 0x05dc ? (libusb_device_handle *)&device : NULL;
}

void libusb_close(libusb_device_handle *handle) { (void)handle; }

int libusb_control_transfer(libusb_device_handle *handle, unsigned char type, unsigned char request,
                            unsigned short value, unsigned short index, unsigned char *data,
                            unsigned short length, unsigned int timeout)
{
    (void)type; (void)timeout;
    if (handle != (libusb_device_handle *)&device) return NO_DEVICE;
    const char *path = getenv("DORVIVEX_UDMX_LOG");
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    if (f)
    {
        fprintf(f, "%u %u %u", request, value, index);
        for (unsigned i = 0; i < length; i++) fprintf(f, " %u", data[i]);
        fputc('\n', f);
        fclose(f);
    }
    return length;
}

const char *libusb_error_name(int code)
{
    return code == NO_DEVICE ? "LIBUSB_ERROR_NO_DEVICE" : "LIBUSB_ERROR_OTHER";
}
