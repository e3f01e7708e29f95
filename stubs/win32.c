/*
 * Stand-in for the user32, gdi32 and dwmapi calls the programs make, for running them under Mono on X: each call
 * does its work on the X display through Xlib and XTest (Mono's own windows through Mono's embedding API), and a
 * window handle is an X window id. stubs/build makes it libuser32.so, with libgdi32.so and libdwmapi.so linked to it.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/Xcursor/Xcursor.h>
#include <X11/extensions/XTest.h>
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int icon; unsigned x, y; void *mask, *color; } ICONINFO;
typedef struct { unsigned type; struct { int dx, dy; unsigned data, flags, time; uintptr_t extra; } mi; } INPUT;

/* One connection of our own, used under one lock by the calls and the hotkey listener thread. */
static Display *dpy; static Window root; static int xerror;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int (*mono_handler)(Display *, XErrorEvent *);
/* Errors on our connection are kept in xerror for the caller to check after XSync; others go to Mono's handler. */
static int on_error(Display *d, XErrorEvent *e) { if (d != dpy) return mono_handler ? mono_handler(d, e) : 0; xerror = e->error_code; return 0; }
static Display *X(void) {
	pthread_mutex_lock(&lock);
	if (!dpy && (dpy = XOpenDisplay(NULL))) { root = DefaultRootWindow(dpy); mono_handler = XSetErrorHandler(on_error); }
	xerror = 0; return dpy;
}
static int done(int result) { pthread_mutex_unlock(&lock); return result; }
static int failed(void) { XSync(dpy, False); return xerror != 0; }

/* A virtual key as an X keysym; right picks the right-hand Shift, Control or Alt. */
static KeySym keysym(unsigned vk, int right) {
	if (vk >= 'A' && vk <= 'Z') return XK_a + vk - 'A';
	if (vk >= '0' && vk <= '9') return XK_0 + vk - '0';
	switch (vk) {
	case 0x1B: return XK_Escape;
	case 0x10: return right ? XK_Shift_R : XK_Shift_L;
	case 0x11: return right ? XK_Control_R : XK_Control_L;
	case 0x12: return right ? XK_Alt_R : XK_Alt_L;
	}
	return NoSymbol;
}

/* Global hotkeys: each chord is grabbed on the root window, also with CapsLock and NumLock held. */
static struct hotkey { Window window; int id; unsigned mods, vk, xmods; KeyCode code; } hotkeys[16];
static int nhotkeys; static pthread_t listener;
static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
static void ungrab(struct hotkey *h) { for (int i = 0; i < 4; i++) XUngrabKey(dpy, h->code, h->xmods | locks[i], root); }
/* Posts WM_HOTKEY to the registered window when its chord is pressed, as the ClientMessage Mono turns into a posted message. */
static void *listen_keys(void *unused) {
	(void)unused;
	for (;;) {
		struct pollfd fd = { ConnectionNumber(dpy), POLLIN, 0 };
		poll(&fd, 1, 50);
		pthread_mutex_lock(&lock);
		while (XPending(dpy)) {
			XEvent e; XNextEvent(dpy, &e);
			if (e.type != KeyPress) continue;
			unsigned state = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
			for (int i = 0; i < nhotkeys; i++) if (hotkeys[i].code == e.xkey.keycode && hotkeys[i].xmods == state) {
				XEvent m = { .xclient = { .type = ClientMessage, .window = hotkeys[i].window, .format = 32,
					.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False) } };
				m.xclient.data.l[0] = hotkeys[i].window; m.xclient.data.l[1] = 0x312; m.xclient.data.l[2] = hotkeys[i].id;
				m.xclient.data.l[3] = hotkeys[i].vk << 16 | (hotkeys[i].mods & 0xF);
				XSendEvent(dpy, hotkeys[i].window, False, 0, &m); XFlush(dpy);
			}
		}
		pthread_mutex_unlock(&lock);
	}
	return NULL;
}
/* Fails with ERROR_HOTKEY_ALREADY_REGISTERED (1409) when this process or another X client holds the chord. */
int RegisterHotKey(uintptr_t window, int id, unsigned mods, unsigned vk) {
	if (!X()) return done(0);
	struct hotkey h = { window, id, mods, vk, (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0),
		XKeysymToKeycode(dpy, keysym(vk, 0)) };
	if (!h.code || nhotkeys == 16) { errno = 1409; return done(0); }
	for (int i = 0; i < nhotkeys; i++) if ((hotkeys[i].code == h.code && hotkeys[i].xmods == h.xmods) || (hotkeys[i].window == window && hotkeys[i].id == id)) { errno = 1409; return done(0); }
	for (int i = 0; i < 4; i++) XGrabKey(dpy, h.code, h.xmods | locks[i], root, False, GrabModeAsync, GrabModeAsync);
	if (failed()) { ungrab(&h); XSync(dpy, False); errno = 1409; return done(0); }
	hotkeys[nhotkeys++] = h;
	if (!listener) pthread_create(&listener, NULL, listen_keys, NULL);
	return done(1);
}
/* Fails with ERROR_HOTKEY_NOT_REGISTERED (1419) for an id the window did not register. */
int UnregisterHotKey(uintptr_t window, int id) {
	if (!X()) return done(0);
	for (int i = 0; i < nhotkeys; i++) if (hotkeys[i].window == window && hotkeys[i].id == id) {
		ungrab(&hotkeys[i]); XSync(dpy, False); hotkeys[i] = hotkeys[--nhotkeys]; return done(1);
	}
	errno = 1419; return done(0);
}

/* The high bit is set while either key bound to the virtual key is down. */
short GetAsyncKeyState(int vk) {
	char keys[32]; int down = 0;
	if (!X()) return done(0);
	XQueryKeymap(dpy, keys);
	for (int right = 0; right < 2; right++) { KeyCode c = XKeysymToKeycode(dpy, keysym(vk, right)); if (c && keys[c >> 3] & 1 << (c & 7)) down = 1; }
	return done(down) ? (short)0x8000 : 0;
}

/* Mouse input only: the wheel (0x0800, 120 a notch, positive away from the user) as buttons 4 and 5, and the left
 * button down (0x0002) and up (0x0004); returns how many inputs were injected. */
unsigned SendInput(unsigned count, const INPUT *inputs, int size) {
	unsigned injected = 0;
	if (!X()) return done(0);
	for (unsigned i = 0; i < count; i++) {
		const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
		if (in->type != 0) continue;
		if (in->mi.flags & 0x0800) {
			int delta = (int)in->mi.data, notches = abs(delta) / 120 ? abs(delta) / 120 : 1;
			while (notches--) { XTestFakeButtonEvent(dpy, delta > 0 ? 4 : 5, True, 0); XTestFakeButtonEvent(dpy, delta > 0 ? 4 : 5, False, 0); }
		}
		if (in->mi.flags & 0x0002) XTestFakeButtonEvent(dpy, 1, True, 0);
		if (in->mi.flags & 0x0004) XTestFakeButtonEvent(dpy, 1, False, 0);
		injected++;
	}
	return done(failed() ? 0 : injected);
}

/* A static method of System.Windows.Forms in the running Mono, found and called through Mono's embedding API. */
static void *forms_method(const char *type, const char *name, int count) {
	void *(*image)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
	void *(*klass)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
	void *(*method)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
	void *forms = image ? image("System.Windows.Forms") : NULL, *found = forms ? klass(forms, "System.Windows.Forms", type) : NULL;
	return found ? method(found, name, count) : NULL;
}
static void *invoke(void *method, void **args) {
	void *(*run)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
	return method ? run(method, NULL, args, NULL) : NULL;
}

/* The deepest mapped window under a screen point. */
uintptr_t WindowFromPoint(POINT p) {
	Window w, child; int x, y;
	if (!X()) return done(0);
	for (w = root; XTranslateCoordinates(dpy, root, w, p.x, p.y, &x, &y, &child) && child; w = child);
	return done(w);
}
/* GA_ROOT (the only flag called): the window directly inside the top-level one on the way up, or the top-level
 * itself; for a Mono form this is its Handle. */
static Window ancestor(Window w) {
	Window below = w, r, parent, *kids; unsigned n;
	for (;;) {
		if (!XQueryTree(dpy, w, &r, &parent, &kids, &n)) return 0;
		if (kids) XFree(kids);
		if (!parent) return 0;
		if (parent == r) return below;
		below = w; w = parent;
	}
}
uintptr_t GetAncestor(uintptr_t window, unsigned flags) {
	(void)flags;
	if (!X()) return done(0);
	return done(ancestor(window));
}
/* The X input focus stands for the foreground window. */
uintptr_t GetForegroundWindow(void) {
	Window focus; int revert;
	if (!X()) return done(0);
	XGetInputFocus(dpy, &focus, &revert);
	return done(focus == None || focus == PointerRoot ? 0 : ancestor(focus));
}
/* Mono sends keyboard and wheel input to a focus window of its own, so a Mono window also gets that focus, as the
 * foreground window gets the keyboard on Windows. */
int SetForegroundWindow(uintptr_t window) {
	static void *mono_window, *set_focus;
	if (!X()) return done(0);
	XSetInputFocus(dpy, window, RevertToPointerRoot, CurrentTime);
	if (!done(!failed())) return 0;
	if (!set_focus) { mono_window = forms_method("Hwnd", "ObjectFromHandle", 1); set_focus = forms_method("XplatUI", "SetFocus", 1); }
	void *args[] = { &window };
	if (invoke(mono_window, args)) invoke(set_focus, args);
	return 1;
}
int GetWindowRect(uintptr_t window, RECT *rect) {
	XWindowAttributes a; Window child; int x, y;
	if (!X() || !XGetWindowAttributes(dpy, window, &a) || !XTranslateCoordinates(dpy, window, root, 0, 0, &x, &y, &child)) return done(0);
	*rect = (RECT){ x, y, x + a.width, y + a.height };
	return done(1);
}
int IsWindow(uintptr_t window) {
	XWindowAttributes a;
	if (!X()) return done(0);
	return done(window && XGetWindowAttributes(dpy, window, &a));
}
/* SW_HIDE (0) unmaps the window's top-level window, any other command maps and raises it; answers whether it was
 * visible before. */
int ShowWindow(uintptr_t window, int command) {
	XWindowAttributes a; Window top = window, r, parent, *kids; unsigned n;
	if (!X() || !XGetWindowAttributes(dpy, window, &a)) return done(0);
	while (XQueryTree(dpy, top, &r, &parent, &kids, &n) && parent && parent != r) { if (kids) XFree(kids); top = parent; }
	if (command == 0) XUnmapWindow(dpy, top); else XMapRaised(dpy, top);
	XSync(dpy, False);
	return done(a.map_state == IsViewable);
}

/* Under Mono a bitmap handle (Bitmap.GetHbitmap) is a libgdiplus image, read and freed through libgdiplus. */
static void *gdiplus(const char *name) { static void *lib; if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_LAZY); return lib ? dlsym(lib, name) : NULL; }
/* A cursor made of the colour bitmap's ARGB pixels and the hotspot; the mask is not needed with alpha. */
uintptr_t CreateIconIndirect(const ICONINFO *info) {
	int (*width)(void *, unsigned *) = gdiplus("GdipGetImageWidth"), (*height)(void *, unsigned *) = gdiplus("GdipGetImageHeight");
	int (*pixel)(void *, int, int, unsigned *) = gdiplus("GdipBitmapGetPixel");
	unsigned w, h;
	if (!X()) return done(0);
	if (!width || !info->color || width(info->color, &w) || height(info->color, &h)) { errno = 6; return done(0); }
	XcursorImage *image = XcursorImageCreate(w, h);
	image->xhot = info->x; image->yhot = info->y;
	for (unsigned y = 0; y < h; y++) for (unsigned x = 0; x < w; x++) {
		unsigned argb = 0, a; pixel(info->color, x, y, &argb); a = argb >> 24;
		image->pixels[y * w + x] = a << 24 | ((argb >> 16 & 255) * a / 255) << 16 | ((argb >> 8 & 255) * a / 255) << 8 | (argb & 255) * a / 255;
	}
	Cursor cursor = XcursorImageLoadCursor(dpy, image);
	XcursorImageDestroy(image); XSync(dpy, False);
	return done(cursor);
}
int DestroyCursor(uintptr_t cursor) {
	if (!X()) return done(0);
	XFreeCursor(dpy, cursor);
	return done(!failed());
}

/* Regions are only made to be handed to GetUpdateRgn; the list tells them from bitmaps in DeleteObject. */
static struct region { struct region *next; RECT rect; } *regions;
uintptr_t CreateRectRgn(int left, int top, int right, int bottom) {
	struct region *r = malloc(sizeof *r);
	pthread_mutex_lock(&lock);
	*r = (struct region){ regions, { left, top, right, bottom } }; regions = r;
	pthread_mutex_unlock(&lock);
	return (uintptr_t)r;
}
/* Mono keeps a window's pending update area to itself, so the answer is NULLREGION (1) and the caller paints the
 * clip rectangle of its paint message. */
int GetUpdateRgn(uintptr_t window, uintptr_t region, int erase) { (void)window; (void)region; (void)erase; return 1; }
int DeleteObject(uintptr_t object) {
	int (*dispose)(void *) = gdiplus("GdipDisposeImage");
	pthread_mutex_lock(&lock);
	for (struct region **r = &regions; *r; r = &(*r)->next) if ((uintptr_t)*r == object) { struct region *gone = *r; *r = gone->next; free(gone); return done(1); }
	pthread_mutex_unlock(&lock);
	return object && dispose && dispose((void *)object) == 0;
}

/* Waits until the X server has handled every request sent so far, Mono's too (XplatUI.GetDisplaySize makes a round
 * trip on Mono's connection), so windows closed or drawn are gone or shown; S_OK. */
int DwmFlush(void) {
	static void *display_size; int size[2]; void *args[] = { size };
	if (!display_size) display_size = forms_method("XplatUI", "GetDisplaySize", 1);
	invoke(display_size, args);
	if (X()) XSync(dpy, False);
	return done(0);
}

/* Synchronous delivery to the window procedure: Mono's XplatUI.SendMessage. */
intptr_t SendMessage(uintptr_t window, int message, intptr_t wparam, intptr_t lparam) {
	static void *method;
	void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
	if (!method) method = forms_method("XplatUI", "SendMessage", 4);
	void *args[] = { &window, &message, &wparam, &lparam }, *result = invoke(method, args);
	return result ? *(intptr_t *)unbox(result) : 0;
}
