/* Stand-in for the file-system driver's DLL (DriverFileAccess.dll), built as libDriverFileAccess.so
 * beside the message queue service. No driver is involved: file events are lines written into a FIFO,
 * one event a line, fields separated by tabs:
 *     pid <TAB> IRP type (IRPTypes: 1 create, 2 read, 3 write, 4 rename, 5 delete) <TAB> path <TAB> renamed path <TAB> session
 * and the blacklist is written into a file beside it, one pid a line. Returns are 4-byte BOOLs. */
#ifndef DRIVER_FILE_ACCESS_H
#define DRIVER_FILE_ACCESS_H

#include <stdint.h>
#include <uchar.h>

#define DRIVER_EVENT_FIFO "/tmp/DriverFileAccess.events"
#define DRIVER_BLACKLIST_FILE "/tmp/DriverFileAccess.blacklist"

typedef int (*driver_callback)(uint64_t process_id, const char16_t *file_name, const char16_t *renamed_file, int irp_type, const char16_t *session_id);

/* Makes the event FIFO if missing. */
int OpenCommunicationPort(void);
void CloseCommunicationPort(void);
/* Calls callback once for each line written into the FIFO, until CloseCommunicationPort. */
void InitialiseIRPMessageFilter(driver_callback callback);
/* Writes the pids up to the 0 entry that ends them into the blacklist file. */
int SetBlackListProcessId(const uint64_t *process_ids);

#endif
