#!/usr/bin/env bash
# Starts the RabbitMQ broker the service and its tests talk to: Debian's rabbitmq-server with TLS
# on 5671 under a throwaway CA that this machine trusts, and a user for the agent.
#   bash .ci/rabbitmq.sh   (as root; idempotent)
# Broker: amqps://localhost:5671, user "evvador", password "evvador", vhost "/".
set -eu
export DEBIAN_FRONTEND=noninteractive
if ! command -v rabbitmq-server >/dev/null; then
  apt-get -o DPkg::Lock::Timeout=300 update -qq
  apt-get -o DPkg::Lock::Timeout=300 install -y -qq rabbitmq-server openssl ca-certificates >/dev/null
fi

certs=/etc/rabbitmq/evvador-ci
if [ ! -f "$certs/server.pem" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=EvvaDor CI CA" \
    -keyout "$certs/ca.key" -out "$certs/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" \
    -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf "subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n" > "$certs/ext.cnf"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.pem" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 3650 -extfile "$certs/ext.cnf" -out "$certs/server.pem" 2>/dev/null
  chown -R rabbitmq:rabbitmq "$certs"
  cp "$certs/ca.pem" /usr/local/share/ca-certificates/evvador-ci-ca.crt
  update-ca-certificates >/dev/null
  if command -v cert-sync >/dev/null; then cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null; fi
fi

cat > /etc/rabbitmq/rabbitmq.conf <<CONF
listeners.tcp.default = 5672
listeners.ssl.default = 5671
ssl_options.cacertfile = $certs/ca.pem
ssl_options.certfile = $certs/server.pem
ssl_options.keyfile = $certs/server.key
ssl_options.verify = verify_none
ssl_options.fail_if_no_peer_cert = false
loopback_users = none
CONF

export NODENAME=rabbit@localhost
echo "NODENAME=rabbit@localhost" > /etc/rabbitmq/rabbitmq-env.conf
if ! rabbitmqctl -q ping >/dev/null 2>&1; then
  # The management plugin serves rabbitmqadmin, with which the README plays the platform by hand.
  rabbitmq-plugins -q enable --offline rabbitmq_management >/dev/null
  rabbitmq-server -detached
  for _ in $(seq 60); do rabbitmqctl -q ping >/dev/null 2>&1 && break; sleep 2; done
fi
rabbitmqctl -q await_startup
rabbitmqctl -q add_user evvador evvador 2>/dev/null || rabbitmqctl -q change_password evvador evvador
rabbitmqctl -q set_user_tags evvador administrator
rabbitmqctl -q set_permissions -p / evvador ".*" ".*" ".*"
echo "RabbitMQ is up: amqps://localhost:5671 (evvador/evvador)"
