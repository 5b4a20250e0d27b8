#!/usr/bin/env python3
"""Stand-in for the Xboard panel (a server that can't be had here), for the program's login,
account and subscription calls. Users and nodes come from panel.json beside this file; a node
whose port is "panel" points at this server's own port, so a latency test reaches it.
Usage: python3 stubs/panel.py [--port N]   (listens on 127.0.0.1)"""
import base64, json, os, secrets, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "panel.json"), encoding="utf-8"))
SESSIONS = {}  # auth_data -> user


def node_port(node, own_port):
    return own_port if node["port"] == "panel" else node["port"]


def sing_box_profile(nodes, own_port):
    """The older kind of profile: legacy dns/block outbounds, legacy tun inbound, no route.final."""
    tags = [n["name"] for n in nodes]
    outbounds = [{"type": "selector", "tag": "节点选择", "outbounds": tags, "default": tags[0]}]
    for n in nodes:
        ob = {"type": n["type"], "tag": n["name"], "server": "localhost", "server_port": node_port(n, own_port),
              "password": n["password"]}
        if n["type"] == "hysteria2":
            ob["tls"] = {"enabled": True, "server_name": "localhost"}
        else:
            ob["method"] = n["method"]
        outbounds.append(ob)
    outbounds += [{"type": "direct", "tag": "direct"}, {"type": "dns", "tag": "dns-out"}, {"type": "block", "tag": "block"}]
    return {
        "log": {"level": "info"},
        "dns": {
            "servers": [{"tag": "remote", "address": "https://dns.example/dns-query", "detour": "节点选择"},
                        {"tag": "local", "address": "local", "detour": "direct"}],
            "rules": [{"outbound": "any", "server": "local"},
                      {"rule_set": "geosite-cn", "server": "local"}],
        },
        "inbounds": [
            {"type": "tun", "tag": "tun-in", "inet4_address": "172.19.0.1/30", "inet6_address": "fdfe:dcba:9876::1/126",
             "auto_route": True, "sniff": True, "domain_strategy": "prefer_ipv4"},
            {"type": "mixed", "tag": "mixed-in", "listen": "127.0.0.1", "listen_port": DATA["mixed_port"]},
        ],
        "outbounds": outbounds,
        "route": {
            "rules": [{"protocol": "dns", "outbound": "dns-out"},
                      {"domain_suffix": ["ads.example"], "outbound": "block"},
                      {"ip_is_private": True, "outbound": "direct"},
                      {"rule_set": "geosite-cn", "outbound": "direct"}],
            "rule_set": [{"tag": "geosite-cn", "type": "remote", "format": "binary",
                          "url": "https://raw.githubusercontent.com/SagerNet/sing-geosite/rule-set/geosite-cn.srs"}],
        },
    }


def share_links(nodes, own_port):
    lines = []
    for n in nodes:
        tag = urllib.parse.quote(n["name"])
        port = node_port(n, own_port)
        if n["type"] == "hysteria2":
            lines.append(f"hysteria2://{n['password']}@localhost:{port}/?sni=localhost&mport={n['ports']}#{tag}")
        else:
            user = base64.urlsafe_b64encode(f"{n['method']}:{n['password']}".encode()).decode().rstrip("=")
            lines.append(f"ss://{user}@localhost:{port}#{tag}")
    return base64.b64encode("\n".join(lines).encode()).decode()


def clash_yaml(nodes, own_port):
    out = ["proxies:"]
    for n in nodes:
        out.append(f"  - name: {json.dumps(n['name'], ensure_ascii=False)}")
        out.append(f"    type: {'hysteria2' if n['type'] == 'hysteria2' else 'ss'}")
        out.append("    server: localhost")
        out.append(f"    port: {node_port(n, own_port)}")
        out.append(f"    password: {json.dumps(n['password'])}")
        if n["type"] == "hysteria2":
            out.append(f"    ports: {n['ports']}")
            out.append("    sni: localhost")
        else:
            out.append(f"    cipher: {n['method']}")
    return "\n".join(out) + "\n"


class Panel(BaseHTTPRequestHandler):
    def reply(self, status, body, ctype="application/json; charset=utf-8"):
        data = (json.dumps(body, ensure_ascii=False) if ctype.startswith("application/json") else body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path != "/api/v1/passport/auth/login":
            return self.reply(404, {"message": "Not Found"})
        length = int(self.headers.get("Content-Length") or 0)
        form = urllib.parse.parse_qs(self.rfile.read(length).decode())
        email, password = form.get("email", [""])[0], form.get("password", [""])[0]
        user = next((u for u in DATA["users"] if u["email"] == email and u["password"] == password), None)
        if user is None:
            return self.reply(400, {"status": "fail", "message": "邮箱或密码错误", "data": None})
        auth = "Bearer " + secrets.token_hex(16)
        SESSIONS[auth] = user
        self.reply(200, {"status": "success", "message": "操作成功",
                         "data": {"token": user["token"], "auth_data": auth}})

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        if url.path == "/api/v1/user/getSubscribe":
            user = SESSIONS.get(self.headers.get("Authorization", ""))
            if user is None:
                return self.reply(403, {"message": "未登录或登陆已过期"})
            host = self.headers.get("Host") or f"localhost:{self.server.server_port}"
            sub = f"http://{host}/api/v1/client/subscribe?token={user['token']}"
            return self.reply(200, {"status": "success", "message": "操作成功", "data": {
                "email": user["email"], "u": user["u"], "d": user["d"], "transfer_enable": user["transfer_enable"],
                "expired_at": user["expired_at"], "subscribe_url": sub}})
        if url.path == "/api/v1/client/subscribe":
            token = query.get("token", [""])[0]
            if not any(u["token"] == token for u in DATA["users"]):
                return self.reply(403, {"message": "token is error"})
            nodes, own = DATA["nodes"], self.server.server_port
            flag = query.get("flag", [""])[0].lower()
            if flag == "sing-box":
                return self.reply(200, sing_box_profile(nodes, own))
            if flag in ("v2ray", "shadowrocket"):
                return self.reply(200, share_links(nodes, own), "text/plain; charset=utf-8")
            if flag in ("meta", "clash"):
                return self.reply(200, clash_yaml(nodes, own), "text/yaml; charset=utf-8")
            return self.reply(400, {"message": "unsupported flag"})
        self.reply(404, {"message": "Not Found"})

    def log_message(self, fmt, *args):
        sys.stderr.write("panel: " + fmt % args + "\n")


if __name__ == "__main__":
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 8080
    server = ThreadingHTTPServer(("127.0.0.1", port), Panel)
    print(f"panel stand-in on http://localhost:{server.server_port}", flush=True)
    server.serve_forever()
