/* The SMS network behind the JL_ISP and EUCPComm stand-ins (see README.md): two text files in the
   service's working directory. Each message sent appends a line "TO<TAB>CONTENT" to sms_outbox.txt;
   sms_inbox.txt holds the messages that arrived, a line "FROM<TAB>TIME<TAB>CONTENT" each, its id
   being its line number. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct message {
	char *line, *from, *time, *content;
};

static int empty(const char *s)
{
	return s == NULL || *s == 0;
}

static void outbox_append(const char *to, size_t length, const char *content)
{
	FILE *f = fopen("sms_outbox.txt", "a");
	if (!f)
		return;
	fprintf(f, "%.*s\t%s\n", (int)length, to, content);
	fclose(f);
}

static char *field(char **rest)
{
	char *start = *rest, *tab = strchr(start, '\t');
	*rest = tab ? tab + 1 : start + strlen(start);
	if (tab)
		*tab = 0;
	return start;
}

/* Reads inbox message id into m (free m->line after); 0 when there is none. */
static int inbox_message(int id, struct message *m)
{
	FILE *f = fopen("sms_inbox.txt", "r");
	size_t size = 0;
	int n = 0;
	char *rest;
	m->line = NULL;
	if (f) {
		while (n < id && getline(&m->line, &size, f) >= 0)
			n++;
		fclose(f);
	}
	if (n < id || id < 1) {
		free(m->line);
		return 0;
	}
	m->line[strcspn(m->line, "\r\n")] = 0;
	rest = m->line;
	m->from = field(&rest);
	m->time = field(&rest);
	m->content = rest;
	return 1;
}
