/* Stand-in for CASTaglist.dll, the tag-list library of the fax board's driver, which this machine
   lacks. A tag list holds items in order: a tag with a value (bytes, numbers as decimal text) or a
   tag with a section, itself a tag list. The same code is built into the driver stand-in,
   casfax.c. Tag numbers and names are those of CPS_TAG in src/. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct taglist taglist;

typedef struct
{
    unsigned tag;
    char *value;            /* NUL-terminated copy of length bytes; NULL for a section */
    int length;
    taglist *section;
} tag_item;

struct taglist
{
    tag_item *items;
    int count;
    taglist *parent;        /* while a section is being filled, the list it will join */
    unsigned parent_tag;
    char *dump;
};

#define CPS_TAGS(X) \
    X(SENDRECV_CMD, 1) X(SENDRECV_MSG_Q_ID, 2) X(SENDRECV_MSG_LIST, 3) \
    X(GET_EXTENDED_MESSAGE_INFO, 4) X(CPS_COMMAND_DELETEFAXMESSAGE, 5) \
    X(CPS_STATUS, 10) X(CPS_ERROR_STRING, 11) X(CPS_MESSAGE_COUNT, 12) X(CPS_MESSAGE_HANDLE, 13) \
    X(CPS_MESSAGE_CONTENT_PART, 14) X(CPS_CURRENT_FILESPEC, 15) X(CPS_MESSAGE_CONTENT_DATA, 16) \
    X(CPS_SENDER_NAME, 20) X(CPS_STATION, 21) X(CPS_REMOTE_CSID, 22) X(CPS_TIME, 23) \
    X(CPS_BIT_RATE, 24) X(CPS_PAGE_COUNT, 25) X(CPS_LOCAL_TSI, 26) X(CPS_COMPLETION_CODE, 27) \
    X(CPS_COMPLETION_STRING, 28)

#define TAG_ENUM(name, number) name = number,
#define TAG_NAME(name, number) { number, #name },
enum { CPS_TAGS(TAG_ENUM) };
static const struct { unsigned tag; const char *name; } tag_names[] = { CPS_TAGS(TAG_NAME) };
#define TAG_NAME_COUNT (sizeof tag_names / sizeof tag_names[0])

static const char *tag_name(unsigned tag)
{
    for (size_t i = 0; i < TAG_NAME_COUNT; i++)
        if (tag_names[i].tag == tag)
            return tag_names[i].name;
    return NULL;
}

static tag_item *append_item(taglist *tl, unsigned tag)
{
    tl->items = realloc(tl->items, (tl->count + 1) * sizeof(tag_item));
    tag_item *item = &tl->items[tl->count++];
    memset(item, 0, sizeof *item);
    item->tag = tag;
    return item;
}

/* The index-th item of tag at tl's own level: a value, or a section when want_section. */
static tag_item *find_item(taglist *tl, unsigned tag, int index, int want_section)
{
    for (int i = 0; tl && i < tl->count; i++)
        if (tl->items[i].tag == tag && (tl->items[i].section != NULL) == want_section && index-- == 0)
            return &tl->items[i];
    return NULL;
}

void *tlNew(void)
{
    return calloc(1, sizeof(taglist));
}

void tlDelete(taglist *tl)
{
    if (!tl)
        return;
    for (int i = 0; i < tl->count; i++)
    {
        free(tl->items[i].value);
        tlDelete(tl->items[i].section);
    }
    free(tl->items);
    free(tl->dump);
    free(tl);
}

void tlAddTag(taglist *tl, unsigned tag, const char *value, int length)
{
    tag_item *item = append_item(tl, tag);
    item->value = malloc(length + 1);
    if (length > 0)
        memcpy(item->value, value, length);
    item->value[length] = '\0';
    item->length = length;
}

/* Sections are started in order: index is the number of earlier sections of tag. */
void *tlBeginSection(taglist *tl, unsigned tag, int index)
{
    (void)index;
    taglist *section = tlNew();
    section->parent = tl;
    section->parent_tag = tag;
    return section;
}

void tlEndSection(taglist *section)
{
    append_item(section->parent, section->parent_tag)->section = section;
    section->parent = NULL;
}

static taglist *copy_list(const taglist *tl)
{
    taglist *copy = tlNew();
    for (int i = 0; i < tl->count; i++)
    {
        if (tl->items[i].section)
            append_item(copy, tl->items[i].tag)->section = copy_list(tl->items[i].section);
        else
            tlAddTag(copy, tl->items[i].tag, tl->items[i].value, tl->items[i].length);
    }
    return copy;
}

void *tlGetSection(taglist *tl, int index, unsigned tag)
{
    tag_item *item = find_item(tl, tag, index, 1);
    return item ? copy_list(item->section) : NULL;
}

const char *tlGetTag(taglist *tl, unsigned tag, int index, int *length)
{
    tag_item *item = find_item(tl, tag, index, 0);
    *length = item ? item->length : 0;
    return item ? item->value : NULL;
}

static void dump_list(const taglist *tl, FILE *out, int depth)
{
    for (int i = 0; i < tl->count; i++)
    {
        const tag_item *item = &tl->items[i];
        const char *name = tag_name(item->tag);
        fprintf(out, "%*s", depth * 2, "");
        if (name)
            fputs(name, out);
        else
            fprintf(out, "%u", item->tag);
        if (item->section)
        {
            fputs(" {\n", out);
            dump_list(item->section, out, depth + 1);
            fprintf(out, "%*s}\n", depth * 2, "");
        }
        else
        {
            fprintf(out, "=%s\n", item->value);
        }
    }
}

/* Readable text of the whole list, a tag a line; it lives until the next dump or tlDelete. */
const char *tlDump(taglist *tl)
{
    size_t size;
    free(tl->dump);
    FILE *out = open_memstream(&tl->dump, &size);
    dump_list(tl, out, 0);
    fclose(out);
    return tl->dump;
}
