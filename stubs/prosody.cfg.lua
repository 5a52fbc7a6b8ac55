-- Local XMPP server for runs and tests: Debian's prosody on 127.0.0.1 only; logins only after
-- STARTTLS, with the certificate localhost.crt/.key in prosody-data that run.sh makes.
-- Run from the repository root (data_path is relative to it): prosody --config stubs/prosody.cfg.lua
run_as_root = true
data_path = "stubs/prosody-data"
certificates = "prosody-data"
interfaces = { "127.0.0.1" }
c2s_ports = { 5222 }
c2s_require_encryption = true
modules_enabled = { "roster", "saslauth", "tls" }
modules_disabled = { "s2s" }
log = { info = "*console" }

VirtualHost "localhost"
