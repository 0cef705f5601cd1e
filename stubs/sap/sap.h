/*
 * Stand-in header for the native accessory-protocol client library libsap-client-stub-api.so.1.
 * It is the one numbering of the result and status codes: the C# enums of both parts of
 * Quavilor.Sap follow these values. Handles are opaque pointers owned by the library. The two
 * yes/no entry points return int, the 4-byte value that the managed side reads as bool.
 */
#ifndef SAP_STUB_H
#define SAP_STUB_H

#include <stdint.h>

typedef enum {
    SAP_RESULT_SUCCESS = 0,
    SAP_RESULT_FAILURE = 1,
    SAP_RESULT_INVALID_ARGUMENTS = 2,
    SAP_RESULT_PERMISSION_DENIED = 3,
    SAP_RESULT_TIMEOUT = 4,
    SAP_RESULT_MAX_EXCEEDED = 5,
    SAP_RESULT_INVALID_FILE = 6,
    SAP_RESULT_NO_SPACE = 7,
    SAP_RESULT_REJECTED = 8
} sap_result_e;

typedef enum {
    SAP_SOCKET_RESULT_SUCCESS = 0,
    SAP_SOCKET_RESULT_INVALID_ARGUMENTS = 1,
    SAP_SOCKET_RESULT_INVALID_SERVICE_CONNECTION = 2,
    SAP_SOCKET_RESULT_NETWORK_FAILURE = 3,
    SAP_SOCKET_RESULT_PERMISSION_DENIED = 4,
    SAP_SOCKET_RESULT_BUFFER_FULL = 5,
    SAP_SOCKET_RESULT_INTERNAL_ERROR = 6,
    SAP_SOCKET_RESULT_CHANNEL_ID_NOT_EXIST = 7,
    SAP_SOCKET_RESULT_CONTAINS_NO_DATA = 8,
    SAP_SOCKET_RESULT_OPERATION_BUSY = 9
} sap_socket_result_e;

typedef enum {
    SAP_AGENT_ROLE_PROVIDER = 0,
    SAP_AGENT_ROLE_CONSUMER = 1
} sap_agent_role_e;

typedef enum {
    SAP_AGENT_INITIALIZED_RESULT_SUCCESS = 0,
    SAP_AGENT_INITIALIZED_RESULT_DUPLICATED = 1,
    SAP_AGENT_INITIALIZED_RESULT_INVALID_ARGUMENTS = 2,
    SAP_AGENT_INITIALIZED_RESULT_INTERNAL_ERROR = 255
} sap_agent_initialized_result_e;

typedef enum {
    SAP_AGENT_DEINITIALIZED_RESULT_SUCCESS = 0,
    SAP_AGENT_DEINITIALIZED_RESULT_INVALID_ARGUMENTS = 1
} sap_agent_deinitialized_result_e;

typedef enum {
    SAP_PEER_AGENT_STATUS_AVAILABLE = 0,
    SAP_PEER_AGENT_STATUS_UNAVAILABLE = 1
} sap_peer_agent_status_e;

typedef enum {
    SAP_PEER_AGENT_FOUND_RESULT_FOUND = 0,
    SAP_PEER_AGENT_FOUND_RESULT_DEVICE_NOT_CONNECTED = 1,
    SAP_PEER_AGENT_FOUND_RESULT_SERVICE_NOT_FOUND = 2,
    SAP_PEER_AGENT_FOUND_RESULT_TIMEDOUT = 3,
    SAP_PEER_AGENT_FOUND_RESULT_NO_MORE_PEER_AGENTS = 4,
    SAP_PEER_AGENT_FOUND_RESULT_CONNECTION_LOST = 5,
    SAP_PEER_AGENT_FOUND_RESULT_INTERNAL_ERROR = 255
} sap_peer_agent_found_result_e;

/* Bit flags: a device has one transport, an agent's transports combine with |. */
typedef enum {
    SAP_TRANSPORT_TYPE_BT = 0x01,
    SAP_TRANSPORT_TYPE_BLE = 0x02,
    SAP_TRANSPORT_TYPE_TCP = 0x04,
    SAP_TRANSPORT_TYPE_USB = 0x08,
    SAP_TRANSPORT_TYPE_ALL = 0x0F
} sap_transport_type_e;

typedef enum {
    SAP_FEATURE_SOCKET = 1,
    SAP_FEATURE_MESSAGE = 2,
    SAP_FEATURE_AUTH_DEVICE_CERTIFICATE = 3,
    SAP_FEATURE_AUTH_DEVICE_REGISTRATION_ID = 4,
    SAP_FEATURE_AUTH_USER_CERTIFICATE = 5,
    SAP_FEATURE_FILE_TRANSFER = 6
} sap_feature_e;

typedef enum {
    SAP_DEVICE_DETACHED = 0,
    SAP_DEVICE_ATTACHED = 1
} sap_device_status_e;

typedef enum {
    SAP_CERTIFICATE_TYPE_NONE = 0,
    SAP_CERTIFICATE_TYPE_DEVICE = 1,
    SAP_CERTIFICATE_TYPE_REGISTRATION_ID = 2,
    SAP_CERTIFICATE_TYPE_USER = 3
} sap_certificate_type_e;

typedef enum {
    SAP_AUTHENTICATION_SUCCESS = 0,
    SAP_AUTHENTICATION_FAILURE_TOKEN_NOT_GENERATED = 1,
    SAP_AUTHENTICATION_FAILURE_PEER_AGENT_NOT_SUPPORTED = 2
} sap_authentication_status_e;

typedef enum {
    SAP_CONNECTION_SUCCESS = 0,
    SAP_CONNECTION_ALREADY_EXIST = 1,
    SAP_CONNECTION_FAILURE_DEVICE_UNREACHABLE = 2,
    SAP_CONNECTION_FAILURE_INVALID_PEERAGENT = 3,
    SAP_CONNECTION_FAILURE_PEERAGENT_REJECTED = 4
} sap_service_connection_result_e;

typedef enum {
    SAP_CONNECTION_TERMINATED_REASON_PEER_DISCONNECTED = 0,
    SAP_CONNECTION_TERMINATED_REASON_DEVICE_DETACHED = 1,
    SAP_CONNECTION_TERMINATED_REASON_UNKNOWN = 2
} sap_service_connection_terminated_reason_e;

typedef enum {
    SAP_CONNECTIONLESS_TRANSFER_SUCCESS = 0,
    SAP_CONNECTIONLESS_TRANSFER_FRAMEWORK_INTERNAL_ERROR = 1,
    SAP_CONNECTIONLESS_TRANSFER_NETWORK_ERROR = 2,
    SAP_CONNECTIONLESS_TRANSFER_PEER_APP_ERROR = 3,
    SAP_CONNECTIONLESS_TRANSFER_UNKNOWN_ERROR = 4,
    SAP_CONNECTIONLESS_TRANSFER_INVALID_DATA = 5
} sap_connectionless_transfer_status_e;

typedef enum {
    SAP_FT_TRANSFER_SUCCESS = 0,
    SAP_FT_TRANSFER_FAIL_CHANNEL_IO = 1,
    SAP_FT_TRANSFER_FAIL_FILE_IO = 2,
    SAP_FT_TRANSFER_FAIL_CMD_DROPPED = 3,
    SAP_FT_TRANSFER_FAIL_PEER_UNRESPONSIVE = 4,
    SAP_FT_TRANSFER_FAIL_PEER_CONN_LOST = 5,
    SAP_FT_TRANSFER_FAIL_PEER_CANCELLED = 6,
    SAP_FT_TRANSFER_FAIL_SPACE_NOT_AVAILABLE = 7
} sap_ft_transfer_e;

typedef void *sap_agent_h;
typedef void *sap_peer_agent_h;
typedef void *sap_socket_h;
typedef void *sap_file_transaction_h;

typedef struct {
    int type;                 /* sap_certificate_type_e */
    const char *signature;    /* NULL when no token was generated */
} sap_auth_token_s;

typedef void (*sap_agent_initialized_cb)(sap_agent_h agent, int result, void *user_data);
typedef void (*sap_agent_deinitialized_cb)(sap_agent_h agent, int result, void *user_data);
typedef void (*sap_agent_data_received_cb)(sap_peer_agent_h peer, unsigned int length, void *buffer, void *user_data);
typedef void (*sap_device_status_changed_cb)(int status, int transport, void *user_data);
typedef void (*sap_file_transfer_done_cb)(sap_file_transaction_h ft, int result, const char *file_path, void *user_data);
typedef void (*sap_file_transfer_incoming_file_cb)(sap_peer_agent_h peer, sap_file_transaction_h ft, const char *file_path, void *user_data);
typedef void (*sap_file_transfer_progress_cb)(sap_file_transaction_h ft, unsigned short percentage, void *user_data);
typedef void (*sap_peer_agent_data_delivery_status_cb)(sap_peer_agent_h peer, int transaction_id, int status, void *user_data);
typedef void (*sap_peer_agent_auth_info_received_cb)(sap_peer_agent_h peer, int status, sap_auth_token_s *token, void *user_data);
typedef void (*sap_peer_agent_updated_cb)(sap_peer_agent_h peer, int status, int found_result, void *user_data);
typedef void (*sap_service_connection_established_cb)(sap_peer_agent_h peer, sap_socket_h socket, int result, void *user_data);
typedef void (*sap_service_connection_requested_cb)(sap_peer_agent_h peer, sap_socket_h socket, int result, void *user_data);
typedef void (*sap_service_connection_terminated_cb)(sap_peer_agent_h peer, sap_socket_h socket, int reason, void *user_data);
typedef void (*sap_socket_data_received_cb)(sap_socket_h socket, unsigned short channel_id, unsigned int length, void *buffer, void *user_data);
typedef void (*sap_socket_ready_to_send_cb)(sap_socket_h socket, unsigned short channel_id, unsigned int available_space, void *user_data);

int sap_agent_create(sap_agent_h *agent);
int sap_agent_destroy(sap_agent_h agent);
int sap_agent_initialize(sap_agent_h agent, const char *profile_id, int role, sap_agent_initialized_cb cb, void *user_data);
int sap_agent_deinitialize(sap_agent_h agent, sap_agent_deinitialized_cb cb, void *user_data);
int sap_agent_find_peer_agent(sap_agent_h agent, sap_peer_agent_updated_cb cb, void *user_data);
int sap_agent_request_service_connection(sap_agent_h agent, sap_peer_agent_h peer, sap_service_connection_established_cb cb, void *user_data);
int sap_agent_set_service_connection_requested_cb(sap_agent_h agent, sap_service_connection_requested_cb cb, void *user_data);
int sap_agent_set_data_received_cb(sap_agent_h agent, sap_agent_data_received_cb cb, void *user_data);

int sap_peer_agent_destroy(sap_peer_agent_h peer);
int sap_peer_agent_get_peer_agent_id(sap_peer_agent_h peer, unsigned int *id);
int sap_peer_agent_get_profile_version(sap_peer_agent_h peer, char **version);
int sap_peer_agent_get_app_name(sap_peer_agent_h peer, char **app_name);
int sap_peer_agent_get_device_name(sap_peer_agent_h peer, char **device_name);
int sap_peer_agent_get_device_address(sap_peer_agent_h peer, char **device_address);
int sap_peer_agent_get_device_vendor_id(sap_peer_agent_h peer, char **vendor_id);
int sap_peer_agent_get_transport_type(sap_peer_agent_h peer, int *transport);
int sap_peer_agent_is_feature_enabled(sap_peer_agent_h peer, int feature);
int sap_peer_agent_set_service_connection_terminated_cb(sap_peer_agent_h peer, sap_service_connection_terminated_cb cb, void *user_data);
int sap_peer_agent_accept_service_connection(sap_peer_agent_h peer);
int sap_peer_agent_reject_service_connection(sap_peer_agent_h peer);
int sap_peer_agent_terminate_service_connection(sap_peer_agent_h peer);
int sap_peer_agent_request_auth_info(sap_peer_agent_h peer, sap_peer_agent_auth_info_received_cb cb, void *user_data);
int sap_peer_agent_send_data(sap_peer_agent_h peer, void *buffer, unsigned int length, int encrypted, sap_peer_agent_data_delivery_status_cb cb, void *user_data);

int sap_socket_send_data(sap_socket_h socket, unsigned short channel_id, unsigned int length, void *buffer);
int sap_socket_send_secure_data(sap_socket_h socket, unsigned short channel_id, unsigned int length, void *buffer);
int sap_socket_set_data_received_cb(sap_socket_h socket, sap_socket_data_received_cb cb, void *user_data);
int sap_socket_set_ready_to_send_cb(sap_socket_h socket, sap_socket_ready_to_send_cb cb, void *user_data);
int sap_socket_destroy(sap_socket_h socket);

int sap_set_device_status_changed_cb(sap_device_status_changed_cb cb, void *user_data);

int sap_file_transfer_send(sap_peer_agent_h peer, const char *file_path, sap_file_transaction_h *ft);
int sap_file_transfer_receive(sap_file_transaction_h ft, const char *file_path);
int sap_file_transfer_reject(sap_file_transaction_h ft);
int sap_file_transfer_cancel(sap_file_transaction_h ft);
int sap_file_transfer_destroy(sap_file_transaction_h ft);
int sap_file_transfer_set_incoming_file_cb(sap_agent_h agent, sap_file_transfer_incoming_file_cb cb, void *user_data);
int sap_file_transfer_set_progress_cb(sap_file_transaction_h ft, sap_file_transfer_progress_cb cb, void *user_data);
int sap_file_transfer_set_done_cb(sap_file_transaction_h ft, sap_file_transfer_done_cb cb, void *user_data);

#endif
