#!/bin/sh
# Registers stubs/mail/MailClient.exe as the default mail program under the keys EmailManager
# reads (HKEY_LOCAL_MACHINE SOFTWARE\Clients\Mail), in Mono's registry folder.
# Usage: register.sh [COMMAND-TEMPLATE], default: "<this folder>/MailClient.exe" %1
here=$(cd "$(dirname "$0")" && pwd)
command=${1:-"\"$here/MailClient.exe\" %1"}
registry=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/clients/mail
mkdir -p "$registry/stubmail/protocols/mailto/shell/open/command"
printf '<values>\n<value name="" type="string">StubMail</value>\n</values>\n' > "$registry/values.xml"
printf '<values>\n<value name="" type="string">%s</value>\n</values>\n' "$(printf '%s' "$command" | sed 's/&/\&amp;/g; s/</\&lt;/g; s/"/\&quot;/g')" > "$registry/stubmail/protocols/mailto/shell/open/command/values.xml"
