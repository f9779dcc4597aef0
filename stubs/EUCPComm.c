/* Stand-in for EUCPComm.dll, the EUCP SMS platform's client library, together with the platform behind
   it (see README.md), on the SMS network of sms.h. Only the functions that KMSendSMS calls; the codes
   are those that YM.Message names. */
#include "sms.h"

typedef void (*sms_content)(const char *mobile, const char *senderaddi, const char *recvaddi, const char *ct, const char *sd, int *flag);

static int handed_out; /* inbox messages already handed to a callback in this process */

int Register(const char *sn, const char *pwd, const char *entname, const char *linkman, const char *phone,
	const char *mobile, const char *email, const char *fax, const char *address, const char *postcode)
{
	if (empty(sn))
		return 100;
	if (empty(pwd) || empty(entname) || empty(linkman) || empty(phone))
		return 104;
	return 1;
}

int UnRegister(const char *sn)
{
	return 1;
}

/* One outbox line for each comma-separated number. */
int SendSMS(const char *sn, const char *mn, const char *ct, const char *priority)
{
	size_t n;
	if (empty(mn))
		return 107;
	if (empty(ct))
		return 110;
	for (; *mn; mn += *mn == ',') {
		n = strcspn(mn, ",");
		if (n)
			outbox_append(mn, n, ct);
		mn += n;
	}
	return 1;
}

int ReceiveSMS(const char *sn, sms_content callback)
{
	struct message m;
	int flag;
	while (inbox_message(handed_out + 1, &m)) {
		handed_out++;
		flag = 1;
		callback(m.from, "", "", m.content, m.time, &flag);
		free(m.line);
	}
	return 1;
}
