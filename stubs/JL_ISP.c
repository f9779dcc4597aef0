/* Stand-in for JL_ISP.dll, the JL SMS platform's client library, together with the platform behind it
   (see README.md), on the SMS network of sms.h. Only the functions that KMSendSMS calls; the codes
   are those that JL.Message names. */
#include "sms.h"

static int last_id; /* the session behind a handle: the id of the last message handed out */

int JL_HTTPLogin(const char *host, int port, const char *user, const char *password, const char *regcode, void **handle)
{
	if (empty(host) || port <= 0)
		return -11;
	if (empty(user) || empty(password))
		return -2;
	*handle = &last_id;
	return 2;
}

int JL_Logout(void *handle)
{
	return 0;
}

int JL_SendMsg(void *handle, const char *from, const char *to, const char *content, const char *sendtime)
{
	if (!handle)
		return -12;
	if (empty(to))
		return -9;
	if (empty(content))
		return -10;
	outbox_append(to, strlen(to), content);
	return 0;
}

/* The number of inbox messages with an id above last. */
int JL_ReceiveSM(void *handle, int last)
{
	struct message m;
	int count = 0;
	if (!handle)
		return -12;
	last_id = last;
	while (inbox_message(last + count + 1, &m)) {
		free(m.line);
		count++;
	}
	return count;
}

/* Copies src into a caller's buffer of size bytes, cut at a whole UTF-8 character. */
static void cut(char *dst, const char *src, size_t size)
{
	size_t n = strlen(src);
	if (n >= size)
		for (n = size - 1; n > 0 && (src[n] & 0xC0) == 0x80; n--)
			;
	memcpy(dst, src, n);
	dst[n] = 0;
}

int JL_GetOneSM(void *handle, int *id, char *from, char *createtime, char *content)
{
	struct message m;
	if (!handle)
		return -12;
	if (!inbox_message(last_id + 1, &m))
		return 0;
	*id = ++last_id;
	cut(from, m.from, 21);
	cut(createtime, m.time, 20);
	cut(content, m.content, 225);
	free(m.line);
	return 1;
}
