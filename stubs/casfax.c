/* Stand-in for CASFax.dll, the driver of the fax board, a device this machine lacks. Faxes come
   from a spool folder (the environment variable CASFAX_SPOOL, default "spool" in the current
   folder): receiving/ holds faxes still coming in, received/ those received. A fax is
   <handle>.txt, lines NAME=value with CPS_TAG names, beside it optionally <handle>.tif, the image,
   and <handle>.info, the extended message info that Exchange passed with the call. */
#include "castaglist.c"
#include <dirent.h>
#include <limits.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct
{
    char spool[PATH_MAX];
} casfax;

static unsigned tag_of_name(const char *name)
{
    for (size_t i = 0; i < TAG_NAME_COUNT; i++)
        if (strcmp(tag_names[i].name, name) == 0)
            return tag_names[i].tag;
    return 0;
}

static void add_text(taglist *tl, unsigned tag, const char *text)
{
    tlAddTag(tl, tag, text, strlen(text));
}

static void add_number(taglist *tl, unsigned tag, long number)
{
    char text[24];
    snprintf(text, sizeof text, "%ld", number);
    add_text(tl, tag, text);
}

static long get_number(taglist *tl, unsigned tag, long default_value)
{
    tag_item *item = find_item(tl, tag, 0, 0);
    return item ? atol(item->value) : default_value;
}

static char *read_file(const char *path, int *length)
{
    FILE *in = fopen(path, "rb");
    if (!in)
        return NULL;
    char *data = NULL;
    size_t size = 0;
    FILE *out = open_memstream(&data, &size);
    int c;
    while ((c = fgetc(in)) != EOF)
        fputc(c, out);
    fclose(out);
    fclose(in);
    *length = (int)size;
    return data;
}

static int compare_handles(const void *a, const void *b)
{
    return (*(const long *)a > *(const long *)b) - (*(const long *)a < *(const long *)b);
}

static void add_fax(taglist *reply, const char *folder, long handle, taglist *wanted)
{
    char path[PATH_MAX], line[4096], full_path[PATH_MAX];
    taglist *fax = tlBeginSection(reply, CPS_MESSAGE_HANDLE, 0);
    add_number(fax, CPS_MESSAGE_HANDLE, handle);

    snprintf(path, sizeof path, "%s/%ld.txt", folder, handle);
    FILE *in = fopen(path, "r");
    while (in && fgets(line, sizeof line, in))
    {
        line[strcspn(line, "\r\n")] = '\0';
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = '\0';
        unsigned tag = tag_of_name(line);
        if (tag && (!wanted || find_item(wanted, tag, 0, 0)))
            add_text(fax, tag, value);
    }
    if (in)
        fclose(in);

    snprintf(path, sizeof path, "%s/%ld.tif", folder, handle);
    if (realpath(path, full_path))
    {
        taglist *part = tlBeginSection(fax, CPS_MESSAGE_CONTENT_PART, 0);
        add_text(part, CPS_CURRENT_FILESPEC, full_path);
        tlEndSection(part);
    }
    tlEndSection(fax);
}

/* SENDRECV_CMD: the faxes of a queue, by handle, CPS_MESSAGE_COUNT at the most. */
static const char *list_queue(casfax *inst, taglist *request, taglist *reply)
{
    tag_item *q_id = find_item(request, SENDRECV_MSG_Q_ID, 0, 0);
    const char *queue = !q_id ? NULL
        : strcmp(q_id->value, "Q_ID_RECEIVING") == 0 ? "receiving"
        : strcmp(q_id->value, "Q_ID_RECEIVED") == 0 ? "received" : NULL;
    if (!queue)
        return "Unknown message queue";

    char folder[PATH_MAX + 16];
    snprintf(folder, sizeof folder, "%s/%s", inst->spool, queue);
    DIR *dir = opendir(folder);
    if (!dir)
        return "Message queue folder cannot be read";

    long *handles = NULL;
    int count = 0;
    struct dirent *entry;
    while ((entry = readdir(dir)))
    {
        size_t length = strlen(entry->d_name);
        if (length > 4 && strcmp(entry->d_name + length - 4, ".txt") == 0)
        {
            handles = realloc(handles, (count + 1) * sizeof(long));
            handles[count++] = atol(entry->d_name);
        }
    }
    closedir(dir);
    qsort(handles, count, sizeof(long), compare_handles);

    long most = get_number(request, CPS_MESSAGE_COUNT, count);
    if (count > most)
        count = (int)most;
    tag_item *wanted = find_item(request, SENDRECV_MSG_LIST, 0, 1);
    for (int i = 0; i < count; i++)
        add_fax(reply, folder, handles[i], wanted ? wanted->section : NULL);
    free(handles);

    add_number(reply, CPS_MESSAGE_COUNT, count);
    return NULL;
}

/* GET_EXTENDED_MESSAGE_INFO: the .info of a received fax as CPS_MESSAGE_CONTENT_DATA. */
static const char *extended_info(casfax *inst, taglist *request, taglist *reply)
{
    char path[PATH_MAX + 32];
    int length;
    snprintf(path, sizeof path, "%s/received/%ld.info", inst->spool, get_number(request, CPS_MESSAGE_HANDLE, 0));
    char *data = read_file(path, &length);
    if (!data)
        return "No extended message info for this message handle";
    tlAddTag(reply, CPS_MESSAGE_CONTENT_DATA, data, length);
    free(data);
    return NULL;
}

/* CPS_COMMAND_DELETEFAXMESSAGE: removes a received fax's files. */
static const char *delete_fax(casfax *inst, taglist *request)
{
    static const char *extensions[] = { "txt", "tif", "info" };
    char path[PATH_MAX + 32];
    long handle = get_number(request, CPS_MESSAGE_HANDLE, 0);
    for (int i = 0; i < 3; i++)
    {
        snprintf(path, sizeof path, "%s/received/%ld.%s", inst->spool, handle, extensions[i]);
        unlink(path);
    }
    return NULL;
}

void *sdkOpen(unsigned mode, const char *dbg_file, unsigned dbg_size)
{
    (void)mode; (void)dbg_file; (void)dbg_size;
    casfax *inst = calloc(1, sizeof(casfax));
    const char *spool = getenv("CASFAX_SPOOL");
    char folder[PATH_MAX + 16];
    snprintf(inst->spool, sizeof inst->spool, "%s", (spool && *spool) ? spool : "spool");
    mkdir(inst->spool, 0777);
    snprintf(folder, sizeof folder, "%s/receiving", inst->spool);
    mkdir(folder, 0777);
    snprintf(folder, sizeof folder, "%s/received", inst->spool);
    mkdir(folder, 0777);
    return inst;
}

void sdkClose(casfax *inst)
{
    free(inst);
}

/* Takes the request list and returns a new reply list. */
void *sdkProcessTaglist(casfax *inst, taglist *request)
{
    taglist *reply = tlNew();
    const char *error;
    if (!inst)
        error = "The driver is not open";
    else if (find_item(request, SENDRECV_CMD, 0, 0))
        error = list_queue(inst, request, reply);
    else if (find_item(request, GET_EXTENDED_MESSAGE_INFO, 0, 0))
        error = extended_info(inst, request, reply);
    else if (find_item(request, CPS_COMMAND_DELETEFAXMESSAGE, 0, 0))
        error = delete_fax(inst, request);
    else
        error = "Unknown command";

    add_number(reply, CPS_STATUS, error ? 1 : 0);
    if (error)
        add_text(reply, CPS_ERROR_STRING, error);
    tlDelete(request);
    return reply;
}
