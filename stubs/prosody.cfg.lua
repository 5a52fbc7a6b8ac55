-- Local XMPP server for runs and tests: Debian's prosody on 127.0.0.1 only, plain-text logins.
-- Run from the repository root (data_path is relative to it): prosody --config stubs/prosody.cfg.lua
run_as_root = true
data_path = "stubs/prosody-data"
certificates = "prosody-data"
interfaces = { "127.0.0.1" }
c2s_ports = { 5222 }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
modules_enabled = { "roster", "saslauth" }
modules_disabled = { "s2s" }
log = { info = "*console" }

VirtualHost "localhost"
