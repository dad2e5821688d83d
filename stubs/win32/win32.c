/*
 * win32.c - the Windows that these programs expect.
 *
 * Stand-in for the Windows kernel32/user32 functions the project P/Invokes,
 * and an LD_PRELOAD path translator, for running under Mono on Linux.
 * Not Windows: only what the project calls.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libwin32.so win32.c -ldl
 *
 * Path translator: LD_PRELOAD=.../libwin32.so mono prog.exe turns '\' into
 * '/' in the paths given to open, stat, mkdir and the like, which Mono does
 * not do. A mkdir whose parents were hidden behind backslashes makes them.
 * A drive "F:" in such a path, at its start or in the "<working folder>/F:\"
 * that Mono makes of "F:\", is the folder of drive F: below.
 *
 * Win32 functions: <dllmap dll="kernel32.dll" target="libwin32.so"/> (and
 * one for User32.dll) in the assembly's .config routes the imports here;
 * Mono looks for a relative target in the assembly's own folder first.
 * Handles are fd + 1. On failure errno holds the Windows error code, which
 * is what Mono's SetLastError = true reads.
 *
 * WIN32_DRIVES names a folder holding the drives. In it, a file E.img is
 * drive E:, a raw disk or partition image (opened as \\.\E:); a folder F/
 * is drive F:, a mounted FAT32 volume whose label is kept in F.label. Any
 * other letter is no drive, and so is every letter when WIN32_DRIVES is
 * unset.
 */
#undef _FORTIFY_SOURCE
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>
#include <sys/time.h>
#include <unistd.h>
#include <utime.h>

/* ---------------------------------------------------------------------
 * Path translation (LD_PRELOAD)
 * ------------------------------------------------------------------- */

enum { NO_DRIVE, IMAGE, FOLDER };	/* what a drive letter is */
static int drive(int c, char *path);

/*
 * p with every '\' turned into '/', copied to buf; p itself if it has none.
 * A component "X:" that starts the path or follows a '/', and ends it or is
 * followed by a '/', is the root of folder drive X: all up to it becomes the
 * drive's folder, so "F:\a" and "/wd/F:\a" are both "$WIN32_DRIVES/F/a".
 */
static const char *fix(const char *p, char *buf)
{
	char d[PATH_MAX];
	size_t i, n, k;

	if (!p || !strchr(p, '\\') || (n = strlen(p)) >= PATH_MAX) return p;
	for (i = 0; i <= n; i++)
		buf[i] = p[i] == '\\' ? '/' : p[i];
	for (i = 0; i < n; i++)
		if ((!i || buf[i - 1] == '/') && buf[i + 1] == ':' && (buf[i + 2] == '/' || !buf[i + 2])
		    && drive(buf[i], d) == FOLDER && (k = strlen(d)) + n - i - 2 < PATH_MAX) {
			memmove(buf + k, buf + i + 2, n - i - 1);
			memcpy(buf, d, k);
			break;
		}
	return buf;
}

/* The real libc function f, looked up once, as `real'. */
#define REAL(f) static __typeof__(f) *real; \
	if (!real) real = (__typeof__(f) *)dlsym(RTLD_NEXT, #f)

/* Define f with parameters PARAMS, calling the real f with ARGS. */
#define P(x) fix(x, b)
#define WRAP(ret, f, params, args) \
	ret f params { char b[PATH_MAX]; REAL(f); return real args; }

/* Define f(from, to), translating both paths. */
#define WRAP2(f) int f(const char *from, const char *to) \
	{ char b1[PATH_MAX], b2[PATH_MAX]; REAL(f); return real(fix(from, b1), fix(to, b2)); }

/* Define the variadic open f; its mode comes with O_CREAT or O_TMPFILE. */
#define OPEN(f, params, args) int f params \
	{ char b[PATH_MAX]; mode_t m = 0; REAL(f); \
	  if ((fl & O_CREAT) || (fl & O_TMPFILE) == O_TMPFILE) { \
		va_list ap; va_start(ap, fl); m = va_arg(ap, int); va_end(ap); } \
	  return real args; }

/* The __xstat family: gone from the headers, still called by old binaries. */
#define XSTAT(f, st, plain) int f(int v, const char *p, st *s); \
	int f(int v, const char *p, st *s) \
	{ char b[PATH_MAX]; REAL(f); return real ? real(v, P(p), s) : plain(P(p), s); }

WRAP(int, creat, (const char *p, mode_t m), (P(p), m))
WRAP(int, stat, (const char *p, struct stat *s), (P(p), s))
WRAP(int, stat64, (const char *p, struct stat64 *s), (P(p), s))
WRAP(int, lstat, (const char *p, struct stat *s), (P(p), s))
WRAP(int, lstat64, (const char *p, struct stat64 *s), (P(p), s))
WRAP(int, fstatat, (int d, const char *p, struct stat *s, int f), (d, P(p), s, f))
WRAP(int, fstatat64, (int d, const char *p, struct stat64 *s, int f), (d, P(p), s, f))
WRAP(int, chmod, (const char *p, mode_t m), (P(p), m))
WRAP(int, rmdir, (const char *p), (P(p)))
WRAP(int, unlink, (const char *p), (P(p)))
WRAP(int, remove, (const char *p), (P(p)))
WRAP(int, access, (const char *p, int m), (P(p), m))
WRAP(DIR *, opendir, (const char *p), (P(p)))
WRAP(FILE *, fopen, (const char *p, const char *m), (P(p), m))
WRAP(FILE *, fopen64, (const char *p, const char *m), (P(p), m))
WRAP(int, chdir, (const char *p), (P(p)))
WRAP(int, utime, (const char *p, const struct utimbuf *t), (P(p), t))
WRAP(int, utimes, (const char *p, const struct timeval t[2]), (P(p), t))
WRAP(ssize_t, readlink, (const char *p, char *buf, size_t n), (P(p), buf, n))
WRAP(char *, realpath, (const char *p, char *r), (P(p), r))
WRAP(int, statvfs, (const char *p, struct statvfs *s), (P(p), s))
WRAP(int, statfs, (const char *p, struct statfs *s), (P(p), s))
WRAP2(rename)
WRAP2(link)	/* File.Move links, then unlinks */
WRAP2(symlink)
OPEN(open, (const char *p, int fl, ...), (P(p), fl, m))
OPEN(open64, (const char *p, int fl, ...), (P(p), fl, m))
OPEN(openat, (int d, const char *p, int fl, ...), (d, P(p), fl, m))
OPEN(openat64, (int d, const char *p, int fl, ...), (d, P(p), fl, m))
XSTAT(__xstat, struct stat, stat)
XSTAT(__xstat64, struct stat64, stat64)
XSTAT(__lxstat, struct stat, lstat)
XSTAT(__lxstat64, struct stat64, lstat64)

/*
 * Mono sees "Desktop\Dump\" as one name and makes only that; so when a
 * translated path's parents are missing, make them first (mode 0777).
 */
int mkdir(const char *p, mode_t mode)
{
	char b[PATH_MAX];
	const char *q = fix(p, b);
	size_t i, n;
	int r;
	REAL(mkdir);


	if ((r = real(q, mode)) == 0 || errno != ENOENT || q == p) return r;
	n = strlen(b);
	while (n > 1 && b[n - 1] == '/') n--;	/* trailing slashes */
	while (n > 0 && b[n - 1] != '/') n--;	/* the folder's own name */
	for (i = 1; i < n; i++)
		if (b[i] == '/') {
			b[i] = 0;
			real(b, 0777);
			b[i] = '/';
		}
	return real(q, mode);
}

/* ---------------------------------------------------------------------
 * kernel32
 * ------------------------------------------------------------------- */

typedef void *HANDLE, *HWND;
typedef uint32_t DWORD;
typedef int32_t BOOL;
typedef uint16_t WCHAR;	/* a UTF-16 unit; wchar_t is 4 bytes here */

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define GENERIC_ALL 0x10000000u
#define DRIVE_NO_ROOT_DIR 1
#define DRIVE_FIXED 3
#define IOCTL_DISK_GET_DRIVE_GEOMETRY 0x00070000
#define IOCTL_DISK_GET_PARTITION_INFO 0x00074004
#define FSCTL_LOCK_VOLUME 0x00090018
#define FSCTL_DISMOUNT_VOLUME 0x00090020

enum {
	ERROR_INVALID_FUNCTION = 1, ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3,
	ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_GEN_FAILURE = 31,
	ERROR_FILE_EXISTS = 80, ERROR_INVALID_PARAMETER = 87, ERROR_DISK_FULL = 112,
	ERROR_INSUFFICIENT_BUFFER = 122, ERROR_UNRECOGNIZED_VOLUME = 1005,
	ERROR_INVALID_WINDOW_HANDLE = 1400
};

typedef struct {
	int64_t Cylinders;
	int32_t MediaType;
	uint32_t TracksPerCylinder, SectorsPerTrack, BytesPerSector;
} DISK_GEOMETRY;

typedef struct {
	int64_t StartingOffset, PartitionLength;
	uint32_t HiddenSectors, PartitionNumber;
	uint8_t PartitionType, BootIndicator, RecognizedPartition, RewritePartition;
} PARTITION_INFORMATION;

_Static_assert(sizeof(DISK_GEOMETRY) == 24, "DISK_GEOMETRY is 24 bytes");
_Static_assert(sizeof(PARTITION_INFORMATION) == 32, "PARTITION_INFORMATION is 32 bytes");

#define NFD 1024
static unsigned char is_drive[NFD];	/* fds opened as \\.\X: */

/* Fail with the Windows error code e. */
static BOOL fail(int e)
{
	errno = e;
	return 0;
}

/* The Windows error code for errno e on path p (p may be NULL). */
static int win_error(int e, const char *p)
{
	char d[PATH_MAX], *s;
	struct stat st;
	size_t n;

	switch (e) {
	case ENOENT:	/* 3 when the parent folder is missing too */
		if (p && (n = strlen(p)) < PATH_MAX) {
			memcpy(d, p, n + 1);
			while (n > 1 && d[n - 1] == '/') d[--n] = 0;
			if (!(s = strrchr(d, '/'))) strcpy(d, ".");
			else s[s == d] = 0;
			if (stat(d, &st) != 0) return ERROR_PATH_NOT_FOUND;
		}
		return ERROR_FILE_NOT_FOUND;
	case ENOTDIR: return ERROR_PATH_NOT_FOUND;
	case EACCES: case EPERM: case EISDIR: case EROFS: return ERROR_ACCESS_DENIED;
	case EEXIST: return ERROR_FILE_EXISTS;
	case ENOSPC: return ERROR_DISK_FULL;
	case EBADF: return ERROR_INVALID_HANDLE;
	case EINVAL: return ERROR_INVALID_PARAMETER;
	default: return ERROR_GEN_FAILURE;
	}
}

/* UTF-16 string w as UTF-8 in out (n bytes); -1 if NULL or too long. */
static int to_utf8(const WCHAR *w, char *out, size_t n)
{
	size_t o = 0;
	uint32_t c;
	int k;

	if (!w) return -1;
	for (; *w; w++) {
		c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
		k = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;	/* trail bytes */
		if (o + k + 1 >= n) return -1;
		out[o++] = k ? (0xFF << (7 - k) & 0xFF) | c >> 6 * k : c;
		while (k--) out[o++] = 0x80 | (c >> 6 * k & 0x3F);
	}
	out[o] = 0;
	return 0;
}

/* UTF-8 s into w as NUL-terminated UTF-16, at most n WCHARs in all. */
static void to_utf16(const char *s, WCHAR *w, DWORD n)
{
	const unsigned char *u = (const unsigned char *)s;
	DWORD o = 0;
	uint32_t c;
	int k;

	if (!w || !n) return;
	while (*u) {
		c = *u++;
		k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (k) c &= 0x3F >> k;
		for (; k > 0 && (*u & 0xC0) == 0x80; k--)
			c = c << 6 | (*u++ & 0x3F);
		if (o + 1 + (c >= 0x10000) >= n) break;
		if (c >= 0x10000) {
			c -= 0x10000;
			w[o++] = 0xD800 | c >> 10;
			c = 0xDC00 | (c & 0x3FF);
		}
		w[o++] = c;
	}
	w[o] = 0;
}

/* What drive letter c is; its image file or folder goes to path. */
static int drive(int c, char *path)
{
	const char *d = getenv("WIN32_DRIVES");
	struct stat st;
	REAL(stat);	/* not the wrapped stat: fix() asks here */

	if (c >= 'a' && c <= 'z') c -= 'a' - 'A';
	if (!d || !*d || c < 'A' || c > 'Z') return NO_DRIVE;
	snprintf(path, PATH_MAX, "%s/%c.img", d, c);
	if (real(path, &st) == 0 && !S_ISDIR(st.st_mode)) return IMAGE;
	snprintf(path, PATH_MAX, "%s/%c", d, c);
	if (real(path, &st) == 0 && S_ISDIR(st.st_mode)) return FOLDER;
	return NO_DRIVE;
}

/* The letter of the "X:" w starts with, or 0; root: only "X:", "X:\", "X:/". */
static int letter(const WCHAR *w, int root)
{
	if (!w || (w[0] | 32) < 'a' || (w[0] | 32) > 'z' || w[1] != ':') return 0;
	if (root && w[2] && !((w[2] == '\\' || w[2] == '/') && !w[3])) return 0;
	return w[0];
}

/* The fd behind handle h, or -1. */
static int fd_of(HANDLE h)
{
	intptr_t v = (intptr_t)h;
	return v >= 1 && v <= INT_MAX ? (int)(v - 1) : -1;
}

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security,
		   DWORD disposition, DWORD flags, HANDLE template)
{
	static const int how[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
	char u[PATH_MAX], path[PATH_MAX];
	const char *p = path;
	int r = access & (GENERIC_READ | GENERIC_ALL), w = access & (GENERIC_WRITE | GENERIC_ALL);
	int fl = (w ? (r ? O_RDWR : O_WRONLY) : O_RDONLY) | O_CLOEXEC, fd, drv;

	(void)share, (void)security, (void)flags, (void)template;
	if (disposition < 1 || disposition > 5 || to_utf8(name, u, sizeof u))
		return errno = ERROR_INVALID_PARAMETER, INVALID_HANDLE_VALUE;
	if ((drv = !strncmp(u, "\\\\.\\", 4) && u[4] && u[5] == ':' && !u[6])) {
		if (drive(u[4], path) != IMAGE)
			return errno = ERROR_FILE_NOT_FOUND, INVALID_HANDLE_VALUE;
	} else {
		fl |= how[disposition];	/* a drive is never created or cut */
		p = fix(u, path);
	}
	if ((fd = open(p, fl, 0666)) < 0)
		return errno = win_error(errno, p), INVALID_HANDLE_VALUE;
	if (drv && fd >= NFD) {
		close(fd);
		return errno = ERROR_GEN_FAILURE, INVALID_HANDLE_VALUE;
	}
	if (drv) is_drive[fd] = 1;
	return (HANDLE)(intptr_t)(fd + 1);
}

/* ReadFile/WriteFile: loop until n bytes or end of file. */
static BOOL rw(HANDLE h, char *buf, DWORD n, DWORD *done, int wr)
{
	int fd = fd_of(h);
	DWORD t = 0;
	ssize_t r = 0;

	if (done) *done = 0;
	if (fd < 0) return fail(ERROR_INVALID_HANDLE);
	while (t < n) {
		r = wr ? write(fd, buf + t, n - t) : read(fd, buf + t, n - t);
		if (r < 0 && errno == EINTR) continue;
		if (r <= 0) break;
		t += r;
	}
	if (done) *done = t;
	return r < 0 ? fail(win_error(errno, NULL)) : 1;
}

BOOL ReadFile(HANDLE h, void *buf, DWORD n, DWORD *read, void *overlapped)
{
	(void)overlapped;
	return rw(h, buf, n, read, 0);
}

BOOL WriteFile(HANDLE h, const void *buf, DWORD n, DWORD *written, void *overlapped)
{
	(void)overlapped;
	return rw(h, (char *)buf, n, written, 1);
}

BOOL SetFilePointerEx(HANDLE h, int64_t distance, int64_t *newPos, DWORD method)
{
	int fd = fd_of(h);
	off_t o;

	if (fd < 0) return fail(ERROR_INVALID_HANDLE);
	if (method > 2)	/* FILE_BEGIN, FILE_CURRENT, FILE_END are SEEK_* */
		return fail(ERROR_INVALID_PARAMETER);
	if ((o = lseek(fd, distance, method)) < 0) return fail(win_error(errno, NULL));
	if (newPos) *newPos = o;
	return 1;
}

BOOL SetEndOfFile(HANDLE h)
{
	int fd = fd_of(h);
	off_t o;

	if (fd < 0) return fail(ERROR_INVALID_HANDLE);
	if ((o = lseek(fd, 0, SEEK_CUR)) < 0 || ftruncate(fd, o) != 0)
		return fail(win_error(errno, NULL));
	return 1;
}

BOOL CloseHandle(HANDLE h)
{
	int fd = fd_of(h);

	if (fd < 0) return fail(ERROR_INVALID_HANDLE);
	if (fd < NFD) is_drive[fd] = 0;
	return close(fd) == 0 ? 1 : fail(win_error(errno, NULL));
}

BOOL DeviceIoControl(HANDLE h, DWORD code, void *in, DWORD inSize, void *out,
		     DWORD outSize, DWORD *returned, void *overlapped)
{
	int fd = fd_of(h);
	union { DISK_GEOMETRY g; PARTITION_INFORMATION p; } o;
	DWORD n;
	struct stat st;

	(void)in, (void)inSize, (void)overlapped;
	if (returned) *returned = 0;
	if (fd < 0) return fail(ERROR_INVALID_HANDLE);
	if (fd >= NFD || !is_drive[fd]) return fail(ERROR_INVALID_FUNCTION);
	if (fstat(fd, &st) != 0) return fail(win_error(errno, NULL));
	if (code == IOCTL_DISK_GET_DRIVE_GEOMETRY) {
		o.g = (DISK_GEOMETRY){ .Cylinders = st.st_size / (512 * 63 * 255),
			.MediaType = 12 /* FixedMedia */, .TracksPerCylinder = 255,
			.SectorsPerTrack = 63, .BytesPerSector = 512 };
		n = sizeof o.g;
	} else if (code == IOCTL_DISK_GET_PARTITION_INFO) {
		o.p = (PARTITION_INFORMATION){ .PartitionLength = st.st_size, .PartitionNumber = 1 };
		n = sizeof o.p;
	} else if (code == FSCTL_LOCK_VOLUME || code == FSCTL_DISMOUNT_VOLUME) {
		return 1;	/* an image has no file system to lock or dismount */
	} else {
		return fail(ERROR_INVALID_FUNCTION);
	}
	if (!out || outSize < n) return fail(ERROR_INSUFFICIENT_BUFFER);
	memcpy(out, &o, n);
	if (returned) *returned = n;
	return 1;
}

DWORD GetDriveTypeW(const WCHAR *root)
{
	char path[PATH_MAX];
	int c = letter(root, 1);

	return c && drive(c, path) != NO_DRIVE ? DRIVE_FIXED : DRIVE_NO_ROOT_DIR;
}

BOOL GetVolumeInformationW(const WCHAR *root, WCHAR *volName, DWORD volNameSize,
			   DWORD *serial, DWORD *maxComponentLength, DWORD *fsFlags,
			   WCHAR *fsName, DWORD fsNameSize)
{
	char path[PATH_MAX], label[256] = "", *s, *e;
	struct stat st;
	FILE *f;
	int kind = drive(letter(root, 1), path);

	if (kind == IMAGE)	/* what Windows says of a WBFS partition */
		return fail(ERROR_UNRECOGNIZED_VOLUME);
	if (kind != FOLDER || stat(path, &st) != 0) return fail(ERROR_PATH_NOT_FOUND);
	strcat(path, ".label");
	if ((f = fopen(path, "r"))) {
		if (!fgets(label, sizeof label, f)) label[0] = 0;
		fclose(f);
	}
	s = label + strspn(label, " \t");	/* trimmed */
	e = s + strlen(s);
	while (e > s && (unsigned char)e[-1] <= ' ') e--;
	*e = 0;
	to_utf16(s, volName, volNameSize);
	if (serial) *serial = (uint32_t)(st.st_ino ^ st.st_dev);
	if (maxComponentLength) *maxComponentLength = 255;
	if (fsFlags)
		*fsFlags = 0x3;	/* case-sensitive search, case-preserved names */
	to_utf16("FAT32", fsName, fsNameSize);
	return 1;
}

BOOL GetDiskFreeSpaceExW(const WCHAR *dir, uint64_t *freeToCaller,
			 uint64_t *total, uint64_t *totalFree)
{
	char u[PATH_MAX], path[PATH_MAX];
	const char *p = path;
	struct statvfs sv;
	int c = letter(dir, 0), kind = drive(c, path);

	if (kind == IMAGE) return fail(ERROR_UNRECOGNIZED_VOLUME);
	if (kind == NO_DRIVE) {	/* not a drive: any folder */
		if (c) return fail(ERROR_PATH_NOT_FOUND);
		if (!dir) p = ".";
		else if (to_utf8(dir, u, sizeof u)) return fail(ERROR_INVALID_PARAMETER);
		else p = fix(u, path);
	}
	if (statvfs(p, &sv) != 0) return fail(win_error(errno, p));
	if (freeToCaller) *freeToCaller = (uint64_t)sv.f_bavail * sv.f_frsize;
	if (total) *total = (uint64_t)sv.f_blocks * sv.f_frsize;
	if (totalFree) *totalFree = (uint64_t)sv.f_bfree * sv.f_frsize;
	return 1;
}

BOOL SetVolumeLabelW(const WCHAR *root, const WCHAR *label)
{
	char path[PATH_MAX], u[256];
	FILE *f;
	int kind = drive(letter(root, 1), path);

	if (kind == IMAGE) return fail(ERROR_UNRECOGNIZED_VOLUME);
	if (kind != FOLDER) return fail(ERROR_PATH_NOT_FOUND);
	strcat(path, ".label");
	if (!label || !label[0])	/* no label: no file */
		return unlink(path) == 0 || errno == ENOENT ? 1 : fail(win_error(errno, path));
	if (to_utf8(label, u, sizeof u)) return fail(ERROR_INVALID_PARAMETER);
	if (!(f = fopen(path, "w"))) return fail(win_error(errno, path));
	fprintf(f, "%s\n", u);
	return fclose(f) == 0 ? 1 : fail(win_error(errno, path));
}

/* ---------------------------------------------------------------------
 * user32: the clipboard viewer chain, of which only the head is kept; no
 * window exists here, so a message sent to one fails as to a closed window
 * ------------------------------------------------------------------- */

static HWND clip_head;

HWND SetClipboardViewer(HWND newViewer)
{
	return __atomic_exchange_n(&clip_head, newViewer, __ATOMIC_SEQ_CST);
}

BOOL ChangeClipboardChain(HWND remove, HWND next)
{
	__atomic_compare_exchange_n(&clip_head, &remove, next, 0,
				    __ATOMIC_SEQ_CST, __ATOMIC_SEQ_CST);
	return 1;
}

/* Mono looks up a CharSet.Auto import by its plain name here. */
intptr_t SendMessage(HWND window, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
	return fail(ERROR_INVALID_WINDOW_HANDLE);
}
