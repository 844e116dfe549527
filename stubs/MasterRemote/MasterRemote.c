/*
 * Stand-in for the native MasterRemote.dll, which cannot be had here: the entry points that
 * src/MasterRemoteControlLegacyEnet.cs and src/MasterRemoteControlSCPIUSB.cs import, doing their
 * work over TCP to the unit at the address they are given (the unit stand-in, stubs/Unit).
 * Built as MasterRemote.dll.so, the name .NET probes on Linux for DllImport("MasterRemote.dll").
 *
 * Frames, both ways: kind (1 byte), request type (2), command (2), value (8), data length (4), data.
 * To the unit: 'C' a command, 'K' a key, 'V' an event acknowledged. From it: 'E' an event, then
 * 'A' the command's acknowledgement.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define UNIT_PORT 10779
#define REQ_COMMAND 1
#define REQ_BUFFER 2
#define CMD_GET_BRD_INFO 69
#define CMD_GET 261
#define CMD_PUT 262
#define LOAD_CHUNK 65536

#pragma pack(push, 1)
/* The layouts of src/MasterRemoteStructs.cs. */
typedef struct {
	uint16_t usReqType;
	uint16_t usCmd;
	int64_t xlValue;
} tRemoteCmd;

typedef struct {
	uint16_t usRequestType;
	uint16_t usAppId;
	int32_t timestamp;
	uint16_t usUsrEvtCode;
	uint16_t usType;
	union {
		int64_t xlData;
		void *Ptr;
	};
	int32_t ISize;
} tUsrEvt;

typedef struct {
	uint8_t kind;
	uint16_t req;
	uint16_t cmd;
	int64_t value;
	uint32_t len;
} frame_head;
#pragma pack(pop)

typedef struct frame {
	frame_head head;
	uint8_t *data;	/* NUL-terminated past len */
	struct frame *next;
} frame;

static int sock = -1, selected_if, progress;
static frame *queue_first, *queue_last;	/* what the unit sent, in order, not yet handed out */
static uint8_t *event_data;	/* the last event's data, where its Ptr points */

static int connect_to(const char *ip)
{
	struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(UNIT_PORT) };
	int fd;
	if (ip == NULL || inet_pton(AF_INET, ip, &addr.sin_addr) != 1 || (fd = socket(AF_INET, SOCK_STREAM, 0)) < 0)
		return -1;
	if (connect(fd, (struct sockaddr *)&addr, sizeof addr) < 0) {
		close(fd);
		return -1;
	}
	return fd;
}

static int send_frame(int fd, char kind, uint16_t req, uint16_t cmd, int64_t value, const void *data, uint32_t len)
{
	frame_head head = { kind, req, cmd, value, len };
	return fd >= 0 && send(fd, &head, sizeof head, MSG_NOSIGNAL) == sizeof head
		&& (len == 0 || send(fd, data, len, MSG_NOSIGNAL) == (ssize_t)len) ? 0 : -1;
}

static int recv_all(int fd, void *buf, size_t len)
{
	for (size_t got = 0; got < len;) {
		ssize_t n = recv(fd, (char *)buf + got, len - got, 0);
		if (n <= 0)
			return -1;
		got += n;
	}
	return 0;
}

static frame *read_frame(int fd)
{
	frame *f = calloc(1, sizeof *f);
	if (recv_all(fd, &f->head, sizeof f->head) == 0 && (f->data = calloc(f->head.len + 1, 1)) != NULL
		&& recv_all(fd, f->data, f->head.len) == 0)
		return f;
	free(f->data);
	free(f);
	return NULL;
}

static void free_frame(frame *f)
{
	free(f->data);
	free(f);
}

static void enqueue(frame *f)
{
	if (queue_last)
		queue_last->next = f;
	else
		queue_first = f;
	queue_last = f;
}

static frame *dequeue(void)
{
	frame *f = queue_first;
	queue_first = f->next;
	if (!queue_first)
		queue_last = NULL;
	return f;
}

static void drop_link(void)
{
	if (sock >= 0)
		close(sock);
	sock = -1;
	while (queue_first)
		free_frame(dequeue());
}

/* Queues whatever the unit has sent; a link that fails is dropped. */
static void pump(void)
{
	struct pollfd p = { .fd = sock, .events = POLLIN };
	while (sock >= 0 && poll(&p, 1, queue_first ? 0 : 1) > 0) {
		frame *f = read_frame(sock);
		if (!f) {
			close(sock);
			sock = -1;
		} else {
			enqueue(f);
		}
	}
}

/* Sends a command and waits for its acknowledgement; events met on the way are queued. */
static frame *exchange(int fd, uint16_t req, uint16_t cmd, int64_t value, const void *data, uint32_t len)
{
	frame *f;
	if (send_frame(fd, 'C', req, cmd, value, data, len) < 0)
		return NULL;
	while ((f = read_frame(fd)) != NULL && f->head.kind != 'A') {
		if (fd == sock)
			enqueue(f);
		else
			free_frame(f);
	}
	return f;
}

static uint8_t *read_file(const char *path, size_t *size)
{
	FILE *file = path ? fopen(path, "rb") : NULL;
	uint8_t *content = NULL;
	if (file && fseek(file, 0, SEEK_END) == 0 && (long)(*size = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0
		&& (content = malloc(*size + 1)) != NULL && fread(content, 1, *size, file) != *size) {
		free(content);
		content = NULL;
	}
	if (file)
		fclose(file);
	return content;
}

/* A file's name then its bytes, as the unit's put and get commands take them. */
static uint8_t *named(const char *name, const uint8_t *bytes, size_t size, uint32_t *len)
{
	size_t name_len = strlen(name) + 1;
	uint8_t *data = malloc(name_len + size + 1);
	memcpy(data, name, name_len);
	if (size)
		memcpy(data + name_len, bytes, size);
	*len = (uint32_t)(name_len + size);
	return data;
}

int MasterRemoteConnect(const char *ip)
{
	drop_link();
	sock = connect_to(ip);
	return sock < 0 ? -1 : 0;
}

void MasterRemoteClose(void)
{
	drop_link();
}

int MasterRemoteSelectIF(int iface)
{
	selected_if = iface;
	return 0;
}

int MasterRemoteGetIF(void)
{
	return selected_if;
}

int MasterRemoteSendCmd(tRemoteCmd *cmd)
{
	return send_frame(sock, 'C', cmd->usReqType, cmd->usCmd, cmd->xlValue, NULL, 0);
}

int MasterRemoteSendCmdBuf(uint32_t cmd, const uint8_t *buf, int size)
{
	return send_frame(sock, 'C', REQ_BUFFER, (uint16_t)cmd, size, buf, size > 0 ? (uint32_t)size : 0);
}

/* 1 and the next acknowledgement where it is next in line; 0 where there is none; -1 without a link. */
int MasterRemotePollCmdAck(tRemoteCmd *cmd)
{
	pump();
	if (queue_first && queue_first->head.kind == 'A') {
		frame *f = dequeue();
		cmd->usReqType = f->head.req;
		cmd->usCmd = f->head.cmd;
		cmd->xlValue = f->head.value;
		free_frame(f);
		return 1;
	}
	return sock < 0 ? -1 : 0;
}

/* As MasterRemotePollCmdAck, for events; the event's data stays here until the next event. */
int MasterRemotePollEvt(tUsrEvt *evt)
{
	pump();
	if (queue_first && queue_first->head.kind == 'E') {
		frame *f = dequeue();
		free(event_data);
		event_data = f->data;
		memset(evt, 0, sizeof *evt);
		evt->usRequestType = f->head.req;
		evt->usUsrEvtCode = f->head.cmd;
		if (f->head.len) {
			evt->Ptr = event_data;
			evt->ISize = (int32_t)f->head.len;
		} else
			evt->xlData = f->head.value;
		free(f);
		return 1;
	}
	return sock < 0 ? -1 : 0;
}

int MasterRemoteAckEvt(tUsrEvt *evt)
{
	return send_frame(sock, 'V', evt->usRequestType, evt->usUsrEvtCode, 0, NULL, 0);
}

/* 262 puts the host file on the unit, 261 gets the target into the host file; the others send
 * the target's name. The result is the unit's answer, or -1. */
int MasterRemoteFileCmd(unsigned short command, const char *host_file, const char *target_file)
{
	size_t size = 0;
	uint8_t *content = NULL;
	uint32_t len;
	int result = -1;
	if (target_file == NULL || (command == CMD_PUT && (content = read_file(host_file, &size)) == NULL))
		return -1;
	uint8_t *data = named(target_file, content, size, &len);
	frame *ack = exchange(sock, REQ_COMMAND, command, 0, data, len);
	if (ack) {
		result = (int)ack->head.value;
		if (command == CMD_GET && result >= 0) {
			FILE *file = host_file ? fopen(host_file, "wb") : NULL;
			if (!file || fwrite(ack->data, 1, ack->head.len, file) != ack->head.len)
				result = -1;
			if (file && fclose(file) != 0)
				result = -1;
		}
		free_frame(ack);
	}
	free(data);
	free(content);
	return result;
}

/* Sends the image in chunks to the unit at ip, into its storage's root under the file's name. */
int MasterRemoteLoadOS(const char *file, const char *ip)
{
	size_t size = 0, offset = 0;
	uint8_t *image = read_file(file, &size);
	int fd = image ? connect_to(ip) : -1, result = fd < 0 ? -1 : 0;
	char name[1024];
	const char *base = file ? strrchr(file, '/') : NULL;
	snprintf(name, sizeof name, "/%s", base ? base + 1 : file ? file : "");
	progress = 0;
	while (result == 0) {
		size_t chunk = size - offset < LOAD_CHUNK ? size - offset : LOAD_CHUNK;
		uint32_t len;
		uint8_t *data = named(name, image + offset, chunk, &len);
		frame *ack = exchange(fd, REQ_COMMAND, CMD_PUT, (int64_t)offset, data, len);
		result = ack ? (int)ack->head.value : -1;
		if (ack)
			free_frame(ack);
		free(data);
		offset += chunk;
		if (result == 0)
			progress = size ? (int)(offset * 100 / size) : 100;
		if (offset == size)
			break;
	}
	if (fd >= 0)
		close(fd);
	free(image);
	return result;
}

int MasterRemoteGetProgress(void)
{
	return progress;
}

int MasterRemoteGetBootstrapBoardID(const char *ip)
{
	int fd = connect_to(ip), result = -1;
	frame *ack = fd < 0 ? NULL : exchange(fd, REQ_COMMAND, CMD_GET_BRD_INFO, 0, NULL, 0);
	if (ack) {
		result = (int)ack->head.value;
		free_frame(ack);
	}
	if (fd >= 0)
		close(fd);
	return result;
}

int MasterRemoteSendKey(unsigned char key)
{
	return send_frame(sock, 'K', 0, 0, key, NULL, 0);
}
