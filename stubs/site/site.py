# Stand-in for the pro-settings site, loaded by stubs/servers/servers.py. It renders the list,
# player, team and teams-index pages from pros.json beside it, in the shapes ProSettings parses,
# and serves the images they name (flags, player photos, team logos) as generated pictures.
#   GET /lists/<game>/   GET /players/<slug>/   GET /teams/<slug>/   GET /teams/
import html, json, os, struct, zlib, hashlib

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "pros.json"), encoding="utf-8"))
TEAMS = {t["slug"]: t for t in DATA["teams"]}
PLAYERS = {p["slug"]: p for p in DATA["players"]}
E = html.escape


def base(req):
    return "http://" + req.headers.get("Host", "127.0.0.1:%d" % HTTP_PORT)


def page(title, body):
    return ("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>%s</title></head><body><main>%s</main>"
            "<footer>stand-in</footer></body></html>" % (E(title), body)).encode("utf-8")


def flag(req, p):
    return '<img class="flag" src="%s/flags/rounded-rectangle/%s.svg" alt="%s">' % (base(req), p["flag"], E(p["country"]))


def slug_of(req, prefix):
    return req.path.split("?")[0][len(prefix):].strip("/")


def list_page(req, body):
    game = slug_of(req, "/lists/")
    if game not in DATA["games"]:
        return 404, "text/html", page("Not found", "<h1>No such list</h1>")
    cols = ["Player", "Team", "Mouse", "Hz", "DPI", "Sens", "eDPI", "Resolution"]
    rows = []
    for p in DATA["players"]:
        if p["game"] != game or not p.get("listed"):
            continue
        t = TEAMS[p["team"]]
        rows.append('<tr><td class="name"><a href="/players/%s/">%s</a> %s</td><td><a href="/teams/%s/">%s</a></td>'
                    "<td>Stand-in Mouse</td><td>%s</td><td>%s</td><td>%s</td><td>%s</td><td>%s</td></tr>"
                    % (p["slug"], E(p["name"]), flag(req, p), t["slug"], E(t["name"]), p["hz"], p["dpi"], p["sens"], p["edpi"], p["res"]))
    body = ("<h1>%s pro settings</h1><table><thead><tr>%s</tr></thead><tbody>%s</tbody></table>"
            % (E(game), "".join("<th>%s</th>" % c for c in cols), "".join(rows)))
    return 200, "text/html; charset=utf-8", page(game, body)


def field(name, label, value):
    return '<tr class="settings-field field-%s"><th>%s</th><td>%s</td></tr>' % (name, label, E(value))


# The crosshair rows a player page shows beside the code: the code's primary (P) section read key by
# key, with the game's defaults for keys the code leaves out, and colours as the program's decoder
# numbers them (8 = the custom "u" colour).
PALETTE = {1: "#FFFFFF", 2: "#00FF00", 3: "#AAFF00", 4: "#FFFF00", 5: "#00FFFF", 6: "#FF00FF", 7: "#FF0000"}
ROWS = [("crosshaircolor", "Color", None, None), ("showinnerlines", "Inner Lines", "0b", "1"),
        ("innerlinelength", "Inner Line Length", "0l", "6"), ("innerlinethickness", "Inner Line Thickness", "0t", "2"),
        ("innerlineoffset", "Inner Line Offset", "0o", "3"), ("innerlineopacity", "Inner Line Opacity", "0a", "0.8"),
        ("showouterlines", "Outer Lines", "1b", "1"), ("outerlinelength", "Outer Line Length", "1l", "2"),
        ("outerlinethickness", "Outer Line Thickness", "1t", "2"), ("outerlineoffset", "Outer Line Offset", "1o", "10"),
        ("outerlineopacity", "Outer Line Opacity", "1a", "0.35"), ("centerdot", "Center Dot", "d", "0"),
        ("centerdotthickness", "Center Dot Thickness", "z", "2"), ("outlines", "Outlines", "h", "1"),
        ("outlinethickness", "Outline Thickness", "t", "1"), ("outlineopacity", "Outline Opacity", "o", "0.5")]


def crosshair_rows(code):
    parts = code.split(";")
    if "P" not in parts:
        return []
    keys, rest = {}, parts[parts.index("P") + 1:]
    for k, v in zip(rest[::2], rest[1::2]):
        if len(k) == 1 and k.isupper():
            break  # the next section
        keys.setdefault(k, v)
    rows = []
    for name, label, key, default in ROWS:
        if key is None:
            value = "#" + keys["u"][:6] if "u" in keys else PALETTE.get(int(keys.get("c", "1")), "#FFFFFF")
        else:
            value = keys.get(key, default)
            if name.startswith("show") or name in ("centerdot", "outlines"):
                value = "On" if value == "1" else "Off"
        rows.append(field(name, label, value))
    return rows


def player_page(req, body):
    p = PLAYERS.get(slug_of(req, "/players/"))
    if not p:
        return 404, "text/html", page("Not found", "<h1>No such player</h1>")
    t = TEAMS[p["team"]]
    b = base(req)
    head = ('<link rel="preload" as="image" href="%s/img/players/%s.webp">'
            '<meta property="og:image" content="%s/img/players/%s.png">' % (b, p["slug"], b, p["slug"]))
    bio = ('<div class="player-bio"><h1>%s</h1>%s<div class="player-bio__team-logo"><a href="/teams/%s/">'
           '<img srcset="%s/img/teams/%s.png 1x, %s/img/teams/%s-2x.png 2x" src="%s/img/teams/%s.png" alt="%s"></a></div></div>'
           % (E(p["name"]), flag(req, p), t["slug"], b, t["slug"], b, t["slug"], b, t["slug"], E(t["name"])))
    table = "<table>%s</table>" % "".join([
        field("resolution", "Resolution", p["res"]), field("dpi", "DPI", p["dpi"]), field("sensitivity", "Sensitivity", p["sens"]),
        field("hz", "Polling Rate", p["hz"]), field("edpi", "eDPI", p["edpi"]), field("code", "Crosshair Code", p["code"])]
        + crosshair_rows(p["code"]))
    return 200, "text/html; charset=utf-8", page(p["name"], head + bio + table)


def team_page(req, body):
    slug = slug_of(req, "/teams/")
    if slug == "":
        return teams_index(req)
    t = TEAMS.get(slug)
    if not t:
        return 404, "text/html", page("Not found", "<h1>No such team</h1>")
    parts = ["<h1>%s</h1>" % E(t["name"])]
    for game in t["games"]:
        parts.append("<h2>%s Player Roster</h2>" % DATA["games"][game]["roster"])
        for p in DATA["players"]:
            if p["team"] != slug or p["game"] != game:
                continue
            # Each card carries its own short stats block, so cards stand close together.
            stats = "".join('<span class="stat">%s: %s</span>' % (k, E(p[k])) for k in ("hz", "dpi", "sens", "edpi", "res"))
            parts.append('<div class="card player-card"><h4><a href="/players/%s/">%s</a></h4>%s'
                         '<div class="player_team"><a href="/teams/%s/">%s</a></div><div class="stats">%s</div></div>'
                         % (p["slug"], E(p["name"]), flag(req, p), slug, E(t["name"]), stats))
    return 200, "text/html; charset=utf-8", page(t["name"], "".join(parts))


def teams_index(req):
    b = base(req)
    cards = []
    for t in DATA["teams"]:
        ids = ",".join(DATA["games"][g]["id"] for g in t["games"])
        cards.append('<div class="card team-card js-team-card" data-games="%s"><div class="card-body"><img srcset="%s/img/teams/%s.png 1x, %s/img/teams/%s-2x.png 2x" src="%s/img/teams/%s.png" alt="">'
                     '<h4><a href="/teams/%s/">%s</a></h4></div></div>' % (ids, b, t["slug"], b, t["slug"], b, t["slug"], t["slug"], E(t["name"])))
    return 200, "text/html; charset=utf-8", page("Teams", "<h1>Teams</h1>" + "".join(cards))


def png(seed, w=64, h=64):
    c = hashlib.md5(seed.encode()).digest()[:3]
    raw = b"".join(b"\x00" + bytes(c) * w for _ in range(h))
    chunk = lambda t, d: struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xffffffff)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")


def image(req, body):
    path = req.path.split("?")[0]
    name = os.path.basename(path).rsplit(".", 1)[0].replace("-2x", "")
    if path.startswith("/flags/"):
        color = "#" + hashlib.md5(name.encode()).hexdigest()[:6]
        svg = '<svg xmlns="http://www.w3.org/2000/svg" width="24" height="18"><rect rx="3" width="24" height="18" fill="%s"/></svg>' % color
        return 200, "image/svg+xml", svg.encode()
    if name not in PLAYERS and name not in TEAMS:
        return 404, "text/plain", b"no such image"
    if path.endswith(".webp"):
        return 404, "text/plain", b"webp not served"  # the .png sibling is what clients fall back to
    return 200, "image/png", png(name)


ROUTES[("GET", "/lists/")] = list_page
ROUTES[("GET", "/players/")] = player_page
ROUTES[("GET", "/teams/")] = team_page
ROUTES[("GET", "/img/")] = image
ROUTES[("GET", "/flags/")] = image
