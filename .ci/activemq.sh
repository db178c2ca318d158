#!/usr/bin/env bash
# Starts the ActiveMQ broker that the ActiveMQ listener's tests talk to: Debian's activemq with
# one auto:// connector on 61616 (OpenWire, STOMP and the rest on one port) and the user
# "evvador" / "evvador".   bash .ci/activemq.sh   (as root; idempotent)
set -eu
export DEBIAN_FRONTEND=noninteractive
if ! command -v activemq >/dev/null; then
  apt-get -o DPkg::Lock::Timeout=300 update -qq
  apt-get -o DPkg::Lock::Timeout=300 install -y -qq activemq >/dev/null
fi
base=/var/lib/evvador-activemq
mkdir -p "$base/conf" "$base/data" "$base/tmp"
cp /etc/activemq/instances-available/main/log4j2.properties "$base/conf/"
cat > "$base/conf/activemq.xml" <<'XML'
<beans xmlns="http://www.springframework.org/schema/beans"
       xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"
       xsi:schemaLocation="http://www.springframework.org/schema/beans http://www.springframework.org/schema/beans/spring-beans-2.0.xsd
       http://activemq.apache.org/schema/core http://activemq.apache.org/schema/core/activemq-core.xsd">
  <broker xmlns="http://activemq.apache.org/schema/core" useJmx="false" brokerName="localhost" dataDirectory="/var/lib/evvador-activemq/data">
    <plugins>
      <simpleAuthenticationPlugin anonymousAccessAllowed="false">
        <users>
          <authenticationUser username="evvador" password="evvador" groups="users"/>
        </users>
      </simpleAuthenticationPlugin>
    </plugins>
    <transportConnectors>
      <transportConnector name="auto" uri="auto://127.0.0.1:61616"/>
    </transportConnectors>
  </broker>
</beans>
XML
if ! (exec 3<>/dev/tcp/127.0.0.1/61616) 2>/dev/null; then
  ACTIVEMQ_USER=root ACTIVEMQ_PIDFILE=$base/activemq.pid ACTIVEMQ_BASE=$base ACTIVEMQ_CONF=$base/conf \
    ACTIVEMQ_DATA=$base/data ACTIVEMQ_TMP=$base/tmp \
    nohup activemq start xbean:file:$base/conf/activemq.xml > "$base/activemq.out" 2>&1
  for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/61616) 2>/dev/null && break; sleep 1; done
fi
(exec 3<>/dev/tcp/127.0.0.1/61616) 2>/dev/null || { cat "$base/activemq.out"; exit 1; }
echo "ActiveMQ is up: auto://127.0.0.1:61616 (evvador/evvador)"
