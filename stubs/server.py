#!/usr/bin/env python3
"""Stand-in for the CopieX backup engine, a program of its own that is not part of this repository.

The build lays it out as app/server.py beside CopieX.exe, where the launcher starts it. It answers the
HTTP API that the launcher calls on 127.0.0.1 at the port in COPIEX_PUERTO, and copies folder trees:
the jobs are a JSON list of {"nombre", "origen", "destino"} read from the file that COPIEX_TRABAJOS
names, else from trabajos.json beside this file. Python's standard library only.
"""
import html
import json
import os
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

AQUI = os.path.dirname(os.path.abspath(__file__))
BLOQUE = 64 * 1024
PAUSA_BLOQUE = 0.05  # about 1.3 MB/s, so that the tray can follow a copy of a few MB

cerrojo = threading.Lock()
progreso = None  # the running job's numbers, None when idle
corriendo = False
avisos = []
historial = []
fallidos = set()  # jobs whose last run failed
pausa_hasta = 0.0


def decir(linea):
    try:
        print(linea, flush=True)
    except OSError:
        pass  # the launcher that read this output is gone; an engine left running still answers


def leer_trabajos():
    ruta = os.environ.get("COPIEX_TRABAJOS") or os.path.join(AQUI, "trabajos.json")
    if not os.path.isfile(ruta):
        return []
    with open(ruta, encoding="utf-8") as f:
        return json.load(f)


def copiar(trabajo):
    global progreso
    origen, destino = trabajo["origen"], trabajo["destino"]
    if not os.path.isdir(origen):
        raise OSError("no existe la carpeta de origen " + origen)
    archivos = []
    for carpeta, _, nombres in os.walk(origen):
        for n in sorted(nombres):
            ruta = os.path.join(carpeta, n)
            archivos.append((ruta, os.path.relpath(ruta, origen), os.path.getsize(ruta)))
    with cerrojo:
        progreso = {"nombre": trabajo["nombre"], "fase": "Copiando archivos", "total": len(archivos),
                    "hechos": 0, "bytes_total": sum(a[2] for a in archivos), "bytes_hechos": 0}
    for ruta, relativa, _ in archivos:
        final = os.path.join(destino, relativa)
        os.makedirs(os.path.dirname(final), exist_ok=True)
        with open(ruta, "rb") as entrada, open(final, "wb") as salida:
            while True:
                bloque = entrada.read(BLOQUE)
                if not bloque:
                    break
                salida.write(bloque)
                with cerrojo:
                    progreso["bytes_hechos"] += len(bloque)
                time.sleep(PAUSA_BLOQUE)
        with cerrojo:
            progreso["hechos"] += 1
        decir("copiado " + final)
    return progreso


def avisar(titulo, texto, nivel):
    avisos.append({"id": len(avisos) + 1, "titulo": titulo, "texto": texto, "nivel": nivel})


def ejecutar(trabajos):
    global progreso, corriendo
    for trabajo in trabajos:
        nombre = trabajo["nombre"]
        decir("copia " + nombre)
        try:
            hecho = copiar(trabajo)
            resultado = "correcta"
        except Exception as e:
            hecho, resultado = None, "fallida: " + str(e)
        with cerrojo:
            progreso = None
            if hecho:
                fallidos.discard(nombre)
                avisar("Copia terminada", "%s: %d archivos copiados" % (nombre, hecho["hechos"]), "info")
            else:
                fallidos.add(nombre)
                avisar("La copia ha fallado", nombre + ": " + resultado, "error")
            historial.append({"nombre": nombre, "hora": time.strftime("%Y-%m-%d %H:%M:%S"),
                              "archivos": hecho["hechos"] if hecho else 0,
                              "bytes": hecho["bytes_hechos"] if hecho else 0, "resultado": resultado})
        decir("copia " + nombre + " " + resultado)
    with cerrojo:
        corriendo = False


def minutos_de_pausa():
    return max(0, int((pausa_hasta - time.time() + 59) // 60))


def pagina():
    filas = "".join("<li>%s: %s &rarr; %s</li>" % tuple(html.escape(str(t.get(k, ""))) for k in ("nombre", "origen", "destino"))
                    for t in leer_trabajos())
    minutos = minutos_de_pausa()
    pausa = "Copias automáticas en pausa %d minutos más." % minutos if minutos else "Copias automáticas activas."
    with cerrojo:
        hechas = "".join("<tr>%s</tr>" % "".join("<td>%s</td>" % html.escape(str(h[k]))
                                                  for k in ("nombre", "hora", "archivos", "bytes", "resultado"))
                         for h in reversed(historial))
    return ("<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>CopieX</title></head><body>"
            "<h1>CopieX</h1><h2>Copias</h2><ul>%s</ul><p>%s</p><section id=\"historial\"><h2>Historial</h2>"
            "<table><tr><th>Copia</th><th>Hora</th><th>Archivos</th><th>Bytes</th><th>Resultado</th></tr>%s</table>"
            "</section></body></html>" % (filas, pausa, hechas))


class Peticion(BaseHTTPRequestHandler):
    def log_message(self, formato, *args):
        decir("%s %s" % (self.address_string(), formato % args))

    def responder(self, cuerpo, estado=200, tipo="application/json"):
        datos = (cuerpo if isinstance(cuerpo, str) else json.dumps(cuerpo)).encode("utf-8")
        self.send_response(estado)
        self.send_header("Content-Type", tipo + "; charset=utf-8")
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/":
            self.responder(pagina(), tipo="text/html")
        elif url.path == "/api/estado":
            self.responder({"motor": "copiex-motor", "pausa_minutos": minutos_de_pausa()})
        elif url.path == "/api/progreso":
            with cerrojo:
                self.responder(dict(progreso) if progreso else {"nombre": None})
        elif url.path == "/api/panel":
            with cerrojo:
                self.responder({"nivel": "atencion" if fallidos else "ok"})
        elif url.path == "/api/notificaciones":
            desde = int(parse_qs(url.query).get("desde", ["0"])[0])
            with cerrojo:
                self.responder({"ultimo": len(avisos), "avisos": avisos[desde:]})
        else:
            self.responder({"error": "no existe"}, 404)

    def do_POST(self):
        global corriendo, pausa_hasta
        largo = int(self.headers.get("Content-Length") or 0)
        cuerpo = json.loads(self.rfile.read(largo) or b"{}")
        if self.path == "/api/trabajos/ejecutar":
            trabajos = leer_trabajos()
            with cerrojo:
                if corriendo:
                    return self.responder({"error": "ya hay copias en marcha"}, 409)
                corriendo = True
            threading.Thread(target=ejecutar, args=(trabajos,), daemon=True).start()
            self.responder({"ok": True})
        elif self.path == "/api/pausar":
            pausa_hasta = time.time() + 60 * int(cuerpo.get("minutos", 0))
            self.responder({"ok": True, "pausa_minutos": minutos_de_pausa()})
        elif self.path == "/api/apagar":
            self.responder({"ok": True})
            threading.Thread(target=self.server.shutdown).start()
        else:
            self.responder({"error": "no existe"}, 404)


if __name__ == "__main__":
    servidor = ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("COPIEX_PUERTO", "8795"))), Peticion)
    decir("motor en http://127.0.0.1:%d/" % servidor.server_port)
    servidor.serve_forever()
    decir("motor apagado")
