#!/usr/bin/env bash
# Servidores locales de las pruebas de red y correo (ObrerosRedTests), todos en 127.0.0.1 y bajo /tmp/belterel-red:
#   18625 SMTP sumidero (python smtpd, guarda cada mensaje en buzon/), 18626 dovecot submission (STARTTLS + AUTH, reenvía al 18625),
#   18627 dovecot imaps (maildir correo/<usuario>/Maildir), 18622 sshd solo SFTP (usuario belterel, llave llave/llave).
# Idempotente: no reinicia lo que ya responde.
set -e
D=/tmp/belterel-red
export DEBIAN_FRONTEND=noninteractive
instalar() { [ -e "$1" ] || apt-get -o DPkg::Lock::Timeout=900 install -y -qq "${@:2}" >/dev/null || { apt-get update -qq; apt-get -o DPkg::Lock::Timeout=900 install -y -qq "${@:2}" >/dev/null; }; }
instalar /usr/lib/dovecot/imap dovecot-imapd
instalar /usr/lib/dovecot/submission dovecot-submissiond
instalar /usr/sbin/sshd openssh-server
instalar /usr/bin/openssl openssl
esperar() { for i in $(seq 1 60); do (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.5; done; echo "no responde el puerto $1"; return 1; }
responde() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
mkdir -p $D/buzon $D/correo $D/sftp $D/llave $D/run
chmod 1777 $D/buzon $D/correo $D/sftp
id belterel >/dev/null 2>&1 || useradd -r -M -d $D/correo -s /bin/sh belterel
usermod -p '*' belterel
install -d -o belterel -g belterel $D/correo/belterel $D/correo/belterel/Maildir $D/correo/belterel/Maildir/new $D/correo/belterel/Maildir/cur $D/correo/belterel/Maildir/tmp
if [ ! -f $D/srv.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout $D/srv.key -out $D/srv.pem -days 3650 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" 2>/dev/null
fi
# Mono confía en el certificado del servidor; dos veces: si cambió, la primera borra el anterior, que tiene el mismo nombre de archivo
cert-sync --quiet --user $D/srv.pem; cert-sync --quiet --user $D/srv.pem
# SMTP sumidero
if ! responde 18625; then
  cat > $D/sumidero.py <<'PY'
import asyncore, smtpd, sys, time, os
class Sumidero(smtpd.SMTPServer):
    def process_message(self, peer, de, para, datos, **kw):
        with open(os.path.join(sys.argv[1], "%d.eml" % time.time_ns()), "wb") as f:
            f.write(("X-Para: %s\r\n" % ",".join(para)).encode() + (datos if isinstance(datos, bytes) else datos.encode()))
Sumidero(("127.0.0.1", 18625), None, decode_data=False)
asyncore.loop()
PY
  nohup python3 -W ignore $D/sumidero.py $D/buzon >$D/sumidero.log 2>&1 &
  esperar 18625
fi
# dovecot: imaps y submission
if ! responde 18627; then
  echo "belterel@localhost:{PLAIN}clave" > $D/usuarios
  cat > $D/dovecot.conf <<CONF
base_dir = $D/run
state_dir = $D/run
log_path = $D/dovecot.log
protocols = imap submission
listen = 127.0.0.1
hostname = localhost
ssl = yes
ssl_cert = <$D/srv.pem
ssl_key = <$D/srv.key
disable_plaintext_auth = no
auth_mechanisms = plain login
passdb {
  driver = passwd-file
  args = scheme=PLAIN $D/usuarios
}
userdb {
  driver = static
  args = uid=belterel gid=belterel home=$D/correo/%n
}
mail_location = maildir:~/Maildir
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = 18627
    ssl = yes
  }
}
service submission-login {
  inet_listener submission {
    port = 18626
  }
}
submission_relay_host = 127.0.0.1
submission_relay_port = 18625
CONF
  dovecot -c $D/dovecot.conf
  esperar 18627; esperar 18626
fi
# sshd solo SFTP
if ! responde 18622; then
  [ -f $D/llave/host ] || ssh-keygen -q -t ed25519 -N '' -f $D/llave/host
  [ -f $D/llave/llave ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f $D/llave/llave
  chmod 600 $D/llave/llave
  cat > $D/sshd_config <<CONF
Port 18622
ListenAddress 127.0.0.1
HostKey $D/llave/host
PidFile $D/run/sshd.pid
AuthorizedKeysFile $D/llave/llave.pub
StrictModes no
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
AllowUsers belterel
Subsystem sftp internal-sftp
ForceCommand internal-sftp
CONF
  mkdir -p /run/sshd
  /usr/sbin/sshd -f $D/sshd_config -E $D/sshd.log
  esperar 18622
fi
