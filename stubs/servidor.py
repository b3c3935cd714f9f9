#!/usr/bin/env python3
"""Stand-in for the game's site and patch server (the real one can't be had here).

Usage: servidor.py PORTA PASTA_DO_PATCH DADOS.json
Listens on 127.0.0.1:PORTA. /patch/ serves the game files of PASTA_DO_PATCH with a manifest.json
computed at each request (manter.txt beside that folder lists the kept files; a Launcher.exe in it
becomes the "launcher" entry). /api/launcher/ answers login, conta, diaria and inicio from
DADOS.json, which it writes back when tokens or accounts change."""
import datetime, hashlib, json, os, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

porta, patch, arquivo = int(sys.argv[1]), os.path.abspath(sys.argv[2]), sys.argv[3]
with open(arquivo, encoding='utf-8') as f:
    dados = json.load(f)
trava = threading.Lock()


def md5(caminho):
    h = hashlib.md5()
    with open(caminho, 'rb') as f:
        for bloco in iter(lambda: f.read(1 << 20), b''):
            h.update(bloco)
    return h.hexdigest()


def manifesto():
    lista = os.path.join(os.path.dirname(patch), 'manter.txt')
    manter = set(open(lista, encoding='utf-8').read().split()) if os.path.exists(lista) else set()
    m, recente = {'files': []}, 0
    for raiz, pastas, nomes in os.walk(patch):
        pastas.sort()
        for n in sorted(nomes):
            f = os.path.join(raiz, n)
            p = os.path.relpath(f, patch).replace(os.sep, '/')
            e = {'p': p, 's': os.path.getsize(f), 'h': md5(f)}
            recente = max(recente, os.path.getmtime(f))
            if p == 'Launcher.exe':
                m['launcher'] = e
            else:
                m['files'].append(dict(e, k='1' if p in manter else '0'))
    m['version'] = time.strftime('%Y.%m.%d.%H%M', time.localtime(recente))
    return m


def diaria(c):
    hoje = datetime.date.today().isoformat()
    if not c['TemDiaria']:
        return 'Sua conta não tem recompensa diária.'
    if c['Feita'] == hoje:
        return 'A recompensa de hoje já foi resgatada.'
    if not c['JogouHoje']:
        return 'Jogue hoje para liberar a recompensa.'
    c['Cash'] += c['Premios'][c['DiaAtual'] - 1]
    c['Feita'] = hoje


class Site(BaseHTTPRequestHandler):
    def enviar(self, codigo, corpo, tipo='application/json; charset=utf-8'):
        if not isinstance(corpo, bytes):
            corpo = json.dumps(corpo, ensure_ascii=False).encode('utf-8')
        self.send_response(codigo)
        self.send_header('Content-Type', tipo)
        self.send_header('Content-Length', str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def conta(self):
        token = self.headers.get('Authorization', '')[7:]
        return dados['Contas'].get(dados['Tokens'].get(token, ''))

    def do_GET(self):
        caminho = unquote(urlsplit(self.path).path)
        if caminho == '/patch/manifest.json':
            return self.enviar(200, manifesto())
        if caminho.startswith('/patch/'):
            f = os.path.normpath(os.path.join(patch, caminho[7:]))
            if f.startswith(patch + os.sep) and os.path.isfile(f):
                with open(f, 'rb') as a:
                    return self.enviar(200, a.read(), 'application/octet-stream')
            return self.enviar(404, b'', 'text/plain')
        with trava:
            if caminho == '/api/launcher/conta':
                c = self.conta()
                if c is None:
                    return self.enviar(401, {'erro': 'sessao'})
                r = {k: v for k, v in c.items() if k not in ('Senha', 'Feita')}
                r['DiariaFeita'] = c['Feita'] == datetime.date.today().isoformat()
                return self.enviar(200, r)
            if caminho == '/api/launcher/inicio':
                site = 'http://' + self.headers.get('Host', '127.0.0.1:%d' % porta)
                r = {k: [dict(i) for i in dados[k]] for k in ('Slides', 'Noticias', 'Eventos', 'Spots', 'Guildas')}
                for i in r['Slides'] + r['Noticias']:
                    for c in ('Url', 'Link'):
                        if i.get(c, '').startswith('/'):
                            i[c] = site + i[c]
                r['Guildas'].sort(key=lambda g: -g['Pontos'])
                return self.enviar(200, r)
        if caminho.startswith('/api/'):
            return self.enviar(404, {'erro': 'Endereço desconhecido.'})
        self.enviar(200, ('<h1>%s</h1><p>%s</p>' % (dados.get('Nome', 'Site'), caminho)).encode('utf-8'), 'text/html; charset=utf-8')

    def do_POST(self):
        caminho = urlsplit(self.path).path
        try:
            corpo = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))) or b'{}')
        except ValueError:
            return self.enviar(400, {'erro': 'Pedido inválido.'})
        with trava:
            if caminho == '/api/launcher/login':
                login, senha = str(corpo.get('login', '')).strip().lower(), str(corpo.get('senha', ''))
                if not login or not senha:
                    return self.enviar(400, {'erro': 'Informe o login e a senha.'})
                c = dados['Contas'].get(login)
                if c is None or c['Senha'] != senha:
                    return self.enviar(403, {'erro': 'Login ou senha incorretos.'})
                token = secrets.token_hex(16)
                dados['Tokens'][token] = login
                return self.salvar({'token': token})
            if caminho == '/api/launcher/diaria':
                c = self.conta()
                if c is None:
                    return self.enviar(401, {'erro': 'sessao'})
                erro = diaria(c)
                return self.enviar(409, {'erro': erro}) if erro else self.salvar({'ok': True, 'Cash': c['Cash']})
        self.enviar(404, {'erro': 'Endereço desconhecido.'})

    def salvar(self, resposta):
        with open(arquivo, 'w', encoding='utf-8') as f:
            json.dump(dados, f, ensure_ascii=False, indent=1)
        self.enviar(200, resposta)

    def log_message(self, *a):
        pass


ThreadingHTTPServer(('127.0.0.1', porta), Site).serve_forever()
