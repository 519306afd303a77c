#!/bin/bash
# Mail servers for DMail's tests and the example, all on 127.0.0.1 (safe to run again):
# postfix (SMTP 25, SMTPS 465, submission 587 with STARTTLS; logins through dovecot's SASL)
# delivering by LMTP into dovecot (POP3 110/995, IMAP 143/993). Domain dmail.test: any user
# there has a mailbox and logs in with the password "secret".
set -e
# daemons started with our output would keep a caller's pipe open
quiet() { "$@" </dev/null >/tmp/dmail-mail.log 2>&1 || { cat /tmp/dmail-mail.log; return 1; }; }
PKGS="postfix dovecot-imapd dovecot-pop3d dovecot-lmtpd openssl ca-certificates"
if ! dpkg -s $PKGS >/dev/null 2>&1; then
    echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $PKGS
fi

# certificate for localhost, trusted system-wide and by Mono
D=/etc/ssl/dmail
if [ ! -f $D/localhost.crt ]; then
    mkdir -p $D
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout $D/localhost.key -out $D/localhost.crt
    chmod 600 $D/localhost.key
fi
if ! cmp -s $D/localhost.crt /usr/local/share/ca-certificates/dmail-localhost.crt; then
    cp $D/localhost.crt /usr/local/share/ca-certificates/dmail-localhost.crt
    update-ca-certificates
fi
# Mono keeps a store of its own (cert-sync comes with mono-devel)
if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; fi

# dovecot, with a config file of its own
mkdir -p /var/mail/dmail && chown mail:mail /var/mail/dmail
cat > /etc/dovecot/dmail.conf <<EOF
protocols = imap pop3 lmtp
listen = 127.0.0.1
base_dir = /run/dovecot-dmail
log_path = /var/log/dovecot-dmail.log
ssl = yes
ssl_cert = <$D/localhost.crt
ssl_key = <$D/localhost.key
disable_plaintext_auth = no
auth_mechanisms = plain login
first_valid_uid = 8
mail_location = maildir:~/Maildir
passdb {
  driver = static
  args = password=secret
}
userdb {
  driver = static
  args = uid=mail gid=mail home=/var/mail/dmail/%d/%n
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    user = postfix
    group = postfix
    mode = 0600
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    user = postfix
    group = postfix
    mode = 0660
  }
}
EOF
mkdir -p /var/spool/postfix/private
if [ -f /run/dovecot-dmail/master.pid ] && kill -0 "$(cat /run/dovecot-dmail/master.pid)" 2>/dev/null; then
    quiet doveadm -c /etc/dovecot/dmail.conf reload
else
    quiet dovecot -c /etc/dovecot/dmail.conf
fi

# postfix, from an empty main.cf
: > /etc/postfix/main.cf
postconf -e compatibility_level=3.6 myhostname=localhost mydestination= \
    inet_interfaces=loopback-only inet_protocols=ipv4 mynetworks=127.0.0.0/8 \
    alias_maps= alias_database= maillog_file=/var/log/postfix.log \
    virtual_mailbox_domains=dmail.test virtual_transport=lmtp:unix:private/dovecot-lmtp \
    smtpd_reject_unlisted_recipient=no \
    smtpd_sasl_type=dovecot smtpd_sasl_path=private/auth smtpd_sasl_auth_enable=yes \
    smtpd_tls_cert_file=$D/localhost.crt smtpd_tls_key_file=$D/localhost.key smtpd_tls_security_level=may
postconf -M smtps/inet="smtps inet n - n - - smtpd" submission/inet="submission inet n - n - - smtpd"
postconf -P smtps/inet/smtpd_tls_wrappermode=yes submission/inet/smtpd_tls_security_level=encrypt
postconf -F '*/*/chroot = n'
if postfix status >/dev/null 2>&1; then quiet postfix reload; else quiet postfix start; fi
