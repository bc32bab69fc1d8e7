#!/usr/bin/env bash
# Starts or stops Debian's sshd (SFTP) and vsftpd (FTPS, explicit TLS, self-signed certificate) on 127.0.0.1
# for the exporter upload tests (packages from .ci/install; run as root: it adds the test user).
#   ftp-sftp.sh start <dir> <ssh-port> <ftp-port>   ->  uploads land in <dir>/home (user exporter, password exporter1)
#   ftp-sftp.sh stop <dir>
set -euo pipefail
cmd=$1 dir=$(realpath -m "$2")
if [ "$cmd" = stop ]; then
  for p in "$dir"/*.pid; do [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null; rm -f "$p"; done
  exit 0
fi
ssh_port=$3 ftp_port=$4 user=exporter
mkdir -p "$dir/home" /run/sshd /var/run/vsftpd/empty
id -u $user >/dev/null 2>&1 || useradd -M -s /bin/bash $user
usermod -d "$dir/home" $user
echo "$user:${user}1" | chpasswd
chown $user "$dir/home"
[ -f "$dir/ssh_host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/ssh_host_key"
[ -f "$dir/ftp.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=127.0.0.1 -keyout "$dir/ftp.pem" -out "$dir/ftp.pem" 2>/dev/null
cat > "$dir/sshd_config" <<CFG
Port $ssh_port
ListenAddress 127.0.0.1
HostKey $dir/ssh_host_key
PidFile none
UsePAM no
PasswordAuthentication yes
AllowUsers $user
Subsystem sftp internal-sftp
CFG
cat > "$dir/vsftpd.conf" <<CFG
listen=YES
listen_address=127.0.0.1
listen_port=$ftp_port
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
userlist_enable=NO
seccomp_sandbox=NO
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
ssl_enable=YES
rsa_cert_file=$dir/ftp.pem
rsa_private_key_file=$dir/ftp.pem
force_local_logins_ssl=YES
force_local_data_ssl=YES
require_ssl_reuse=NO
strict_ssl_read_eof=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$((ftp_port + 1))
pasv_max_port=$((ftp_port + 20))
vsftpd_log_file=$dir/vsftpd.log
CFG
setsid /usr/sbin/sshd -D -f "$dir/sshd_config" -E "$dir/sshd.log" </dev/null >/dev/null 2>&1 & echo $! > "$dir/sshd.pid"
setsid /usr/sbin/vsftpd "$dir/vsftpd.conf" </dev/null >>"$dir/vsftpd.out" 2>&1 & echo $! > "$dir/vsftpd.pid"
for port in $ssh_port $ftp_port; do
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done
