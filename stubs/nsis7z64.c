/* Stand-in for nsis7z64.dll, the NSIS plug-in that unpacks 7z archives: Extract hands the work to libarchive. */
#include <archive.h>
#include <archive_entry.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct Stack
{
	struct Stack *next;
	char text[260];
} Stack;

int Extract(void *parent, int stringSize, const uint16_t *outputDirectory, Stack **stack, void *extra)
{
	char directory[1024], path[2048];
	char *in = (char *)outputDirectory, *out = directory;
	size_t length = 0, left = sizeof directory - 1;
	iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
	Stack *top = *stack;
	struct archive *reader = archive_read_new(), *writer = archive_write_disk_new();
	struct archive_entry *entry;
	int result;
	while (outputDirectory[length / 2])
	{
		length += 2;
	}
	iconv(utf8, &in, &length, &out, &left);
	iconv_close(utf8);
	*out = 0;
	archive_read_support_format_7zip(reader);
	result = archive_read_open_filename(reader, top->text, 65536);
	while (result == ARCHIVE_OK && (result = archive_read_next_header(reader, &entry)) == ARCHIVE_OK)
	{
		snprintf(path, sizeof path, "%s/%s", directory, archive_entry_pathname(entry));
		archive_entry_set_pathname(entry, path);
		result = archive_read_extract2(reader, entry, writer);
	}
	archive_read_free(reader);
	archive_write_free(writer);
	*stack = top->next;
	free(top);
	return result == ARCHIVE_EOF;
}
