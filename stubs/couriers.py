#!/usr/bin/env python3
"""Stand-in for the couriers' tracking websites, which cannot be reached from here.

An HTTP server on 127.0.0.1 that the query parts reach as their HTTP proxy
(http_proxy=http://127.0.0.1:PORT, or WebRequest.DefaultWebProxy in the tests).
It answers each site's request with that site's page for the waybill, rendered
from couriers.tsv beside it; a waybill not in the data gets the site's page
with no result.

EMS and SF first give out a session cookie and a verification-code picture; the
query answers only for that session's code. The code is random, unless the
environment variable COURIER_CAPTCHA sets it.

    python3 stubs/couriers.py PORT
"""
import base64
import http.cookies
import http.server
import os
import secrets
import struct
import sys
import urllib.parse

DATA_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "couriers.tsv")


def load_data():
    """{courier: {waybill: {"F": [cells], "S": [[cells], ...]}}}"""
    data = {}
    with open(DATA_FILE, encoding="utf-8") as f:
        for line in f:
            line = line.rstrip("\n")
            if not line or line.startswith("#"):
                continue
            courier, waybill, kind, cells = line.split("\t")
            bill = data.setdefault(courier, {}).setdefault(waybill, {"F": [], "S": []})
            if kind == "F":
                bill["F"] = cells.split("|")
            else:
                bill["S"].append(cells.split("|"))
    return data


DATA = load_data()
NO_RESULT = "<html><body><p>对不起，没有查到该运单的信息</p></body></html>"


def page(body):
    return "<html><head><title>运单查询</title></head><body>\n" + body + "\n</body></html>"


def rows(steps, row):
    return "\n".join(row.format(*step) for step in steps)


# 002 APEX: the form page gives out __VIEWSTATE and __EVENTVALIDATION; the postback must bring them back.
APEX_FORMS = {}
APEX_TARGET = "ctl00$ContentPlaceHolder1$DataList1$ctl01$Linkbutton2"


def apex(req):
    waybill = req.query.get("barcode", "").strip("'")
    if req.command == "GET":
        state = base64.b64encode(secrets.token_bytes(30)).decode()
        validation = base64.b64encode(secrets.token_bytes(12)).decode()
        APEX_FORMS[state] = validation
        return page(
            '<form name="aspnetForm" method="post" action="postqueryresult.aspx?barcode=%27{0}%27">\n'
            '<input type="hidden" name="__EVENTTARGET" id="__EVENTTARGET" value="" />\n'
            '<input type="hidden" name="__VIEWSTATE" id="__VIEWSTATE" value="{1}" />\n'
            '<input type="hidden" name="__EVENTVALIDATION" id="__EVENTVALIDATION" value="{2}" />\n'
            '<a id="ctl00_ContentPlaceHolder1_DataList1_ctl01_Linkbutton2" '
            'href="javascript:__doPostBack(\'{3}\',\'\')">{0}</a>\n</form>'.format(waybill, state, validation, APEX_TARGET))
    bill = DATA["APEX"].get(waybill)
    state = req.form.get("__VIEWSTATE")
    if (bill is None or state not in APEX_FORMS or APEX_FORMS[state] != req.form.get("__EVENTVALIDATION")
            or req.form.get("__EVENTTARGET") != APEX_TARGET):
        return None
    return page(
        '<table><tr><td>时间</td><td>地点</td><td>工作描述</td></tr></table>\n'
        '<div class="O2" id="t1">\n<table width="420" border="0" cellspacing="0" cellpadding="0">\n'
        '<tr><td height="30" class="F14bOA">以下是{0}的运单信息</td></tr>\n'.format(waybill)
        + rows(bill["S"], '<tr><td><tr><td style="height:15px">{0}</td><td style="height:15px">{1}</td>'
                          '<td style="height:15px">{2}</td></tr></td></tr>')
        + '\n</table>\n</div>\n<iframe id="ctl00_ContentPlaceHolder1_showiframe"></iframe>')


# 003 CCES: the detail row, a heading row, then the status rows.
def cces(req):
    bill = DATA["CCES"].get(req.form.get("JobNO"))
    if bill is None or "x" not in req.form or "y" not in req.form or "cces.com.cn" not in req.headers.get("Referer", ""):
        return None
    return page(
        '<table>\n<tr class="title"><td>运单号码</td><td>日期</td><td>始发站</td><td>目的地</td><td>件数</td>'
        '<td>签收人</td><td>签收时间</td><td>签收图片</td></tr>\n<tr bgcolor="#FFFFFF">'
        + "".join('<td class="style5">{0}&nbsp;</td>'.format(cell) for cell in bill["F"])
        + '<td>&nbsp;</td></tr>\n<tr class="title"><td>时间</td><td>状态</td><td colspan=4 >网点信息</td></tr>\n'
        + rows(bill["S"], '<tr bgcolor="#FFFFFF"><td class="style5">{0}</td><td class="style5">{1}</td>'
                          '<td colspan=4 >{2}</td></tr>')
        + '\n</table>\n<a href="javascript:history.back()">返回</a>')


# 004 CRE: the red count, then eight label and value pairs for each record.
CRE_LABELS = ["运单号码：", "发站：", "到站：", "件数：", "重量（公斤）：", "货物状态：", "经办站：", "日期："]


def cre(req):
    bill = DATA["CRE"].get(req.query.get("sheet_no"))
    if bill is None:
        return None
    records = "\n<tr><td colspan=\"2\">&nbsp;</td></tr>\n".join(
        rows(zip(CRE_LABELS, record), '<tr><td><font size="2">{0}</font></td><td><div align="center">{1}</div></td></tr>')
        for record in bill["S"])
    return page(
        '<form name="form1" method="get" action="Fhwcxselect.jsp">\n'
        '<p>您查询的号码 {0} 共有 <font color="red">{1}</font> 条记录</p>\n'
        '<table>\n<tbody>\n{2}\n</tbody>\n</table>\n</form>\n<img src="image/ywgg.jpg">'.format(
            req.query["sheet_no"], len(bill["S"]), records))


# 005 CYExp: the detail row, a heading row, then the steps.
def cyexp(req):
    bill = DATA["CYExp"].get(req.form.get("bnos"))
    if bill is None:
        return None
    return page(
        '<table width="100%"><tr><td>\n<table>\n'
        '<tr><td>运单号码</td><td>发件地</td><td>目的地</td><td>托运日期</td><td>接收员</td><td>签收人</td>'
        '<td>签收时间</td><td><font color=#000000>图片查询</font></td></tr>\n<tr>'
        + "".join('<td class="style3">{0}</td>'.format(cell) for cell in bill["F"])
        + '<td>&nbsp;</td></tr>\n<tr><td>日期</td><td>时间</td><td>监控记录</td></tr>\n'
        + rows(bill["S"], '<tr><td valign="top">{0}</td><td valign="top">{1}</td><td valign="top">{2}</td></tr>')
        + '\n</table></td></tr></table>')


# 007 Fedex: a heading, eight label and value pairs, then the step rows.
FEDEX_LABELS = ["运单号码", "发货日期", "服务类型", "件数", "重量", "始发地", "目的地", "状态"]


def fedex(req):
    bill = DATA["Fedex"].get(req.query.get("tn"))
    if bill is None:
        return None
    return page(
        '<h2>货件明细内容</h2>\n<table>\n<tr><td colspan="2"><b>货件概要</b></td></tr>\n'
        + rows(zip(FEDEX_LABELS, bill["F"]), '<tr><td><b>{0}</b></td><td>{1}</td></tr>')
        + '\n</table>\n<table>\n<tr><th>日期</th><th>时间</th><th>地点</th><th>活动</th></tr>\n'
        + rows(bill["S"], '<tr><td><b>{0}</b></td><td>{1}</td><td>{2}</td><td>{3}</td></tr>')
        + '\n</table>\n<input type="button" value="打印" onclick="window.print()">')


# 008 HTKY: one font cell for each step.
def htky(req):
    waybill = req.query.get("inputNumber")
    bill = DATA["HTKY"].get(waybill)
    if bill is None:
        return None
    return page(
        '<div>[{0}]跟踪记录</div>\n<table>\n<tr><td><b>跟踪记录</b></td></tr>\n'.format(waybill)
        + rows(bill["S"], '<tr><td><font size="2">{0} {1}</font></td></tr>')
        + '\n</table>\n<!-- 无运单结束 -->')


# 010 STO, 012 ZTO: a heading, then a row of cells for each step.
def sto(req):
    bill = DATA["STO"].get(req.query.get("wen"))
    if bill is None:
        return None
    return page('<table>\n<tr><td><strong>跟踪记录</strong></td></tr>\n'
                + rows(bill["S"], '<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>') + '\n</table>')


def zto(req):
    bill = DATA["ZTO"].get(req.query.get("id"))
    if bill is None:
        return None
    return page('<table><tr><td><b>跟踪记录</b></td></tr></table>\n<table>\n'
                + rows(bill["S"], '<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>')
                + '\n</table>\n<p>技术支持：智腾达科技</p>')


# 011 Ttkdex: a heading row, then eight cells for each step.
def ttkdex(req):
    bill = DATA["Ttkdex"].get(req.form.get("wen"))
    if (bill is None or "submit.x" not in req.form or "submit.y" not in req.form
            or "ttkdex.com" not in req.headers.get("Referer", "")):
        return None
    return page(
        '<table>\n<tr><td><span>日期</span></td><td><span>跟踪记录</span></td><td><span>班次</span></td>'
        '<td><span>目的地</span></td><td><span>件数</span></td><td><span>重量</span></td>'
        '<td><span>物品类别</span></td><td><span>上传时间</span></td></tr>\n'
        + rows(bill["S"], '<tr><td align="center">{0}</td>' + "".join(
            '<td align="left">{%d}</td>' % i for i in range(1, 8)) + '</tr>')
        + '\n</table>')


# 006 EMS, 009 SF: the search page starts a session, the picture sets its code, the query must bring both back.
SESSIONS = {}
DIGITS = ["111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
          "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111"]


def new_session(req, **fields):
    sid = secrets.token_hex(16)
    SESSIONS[sid] = dict(fields, code=None)
    req.out_headers.append(("Set-Cookie", "JSESSIONID=%s; Path=/" % sid))
    return SESSIONS[sid]


def session(req):
    cookie = http.cookies.SimpleCookie(req.headers.get("Cookie", ""))
    return SESSIONS.get(cookie["JSESSIONID"].value) if "JSESSIONID" in cookie else None


def checked(req, code, **fields):
    s = session(req)
    return s is not None and s["code"] is not None and s["code"] == code and all(s[k] == v for k, v in fields.items())


def bmp(code, scale=6):
    """A 24-bit BMP of the code's digits, each drawn from a 3 by 5 pixel font."""
    width, height = scale * (4 * len(code) + 1), scale * 7
    pixels = [[(240, 240, 230)] * width for _ in range(height)]
    for n, digit in enumerate(code):
        for i, bit in enumerate(DIGITS[int(digit)]):
            if bit == "1":
                for y in range(scale * (1 + i // 3), scale * (2 + i // 3)):
                    for x in range(scale * (1 + 4 * n + i % 3), scale * (2 + 4 * n + i % 3)):
                        pixels[y][x] = (140, 40, 20)
    row_size = (3 * width + 3) // 4 * 4
    data = b"".join(bytes(v for pixel in row for v in pixel).ljust(row_size, b"\0") for row in reversed(pixels))
    return (b"BM" + struct.pack("<IHHI", 54 + len(data), 0, 0, 54)
            + struct.pack("<IiiHHIIiiII", 40, width, height, 1, 24, 0, len(data), 2835, 2835, 0, 0) + data)


def captcha(req):
    s = session(req)
    if s is None:
        return None
    s["code"] = os.environ.get("COURIER_CAPTCHA") or "%04d" % secrets.randbelow(10000)
    req.content_type = "image/bmp"
    return bmp(s["code"])


def ems(req):
    if req.query.get("reqCode") == "gotoSearch":
        s = new_session(req, reqCode="query", barcode=secrets.token_hex(8))
        return page(
            '<form name="form1" method="get" action="qcgzOutQueryAction.do">\n'
            '<input type="hidden" name="reqCode" value="{reqCode}">\n'
            '<input type="hidden" name="myEmsbarCode" value="{barcode}">\n'
            '邮件号码 <input type="text" name="mailNum"> 验证码 <input type="text" name="F19F0A49886F0B61B907CA2">\n'
            '<img src="servlet/ImageCaptchaServlet">\n</form>'.format(**s))
    bill = DATA["EMS"].get(req.query.get("mailNum"))
    if bill is None or not checked(req, req.query.get("F19F0A49886F0B61B907CA2"),
                                   reqCode=req.query.get("reqCode"), barcode=req.query.get("myEmsbarCode")):
        return None
    # The site writes the spaces inside a value as &nbsp;.
    cells = [[cell.replace(" ", "&nbsp;") for cell in row] for row in [bill["F"]] + bill["S"]]
    return page(
        '<p>您的邮件于<span class="info-e-time">{0}</span>在<span class="info-e-time">{1}</span>'
        '<span class="info-e-time">{2}</span></p>\n'.format(*cells[0])
        + '<table>\n<tr><td class="td-tt1">处理时间</td><td class="td-tt1">处理地点</td><td class="td-tt1">邮件状态</td></tr>\n'
        + rows(cells[1:], '<tr align="center"><td width="150">{0}</td><td align="center">{1}</td>'
                          '<td align="left">{2}</td></tr>')
        + '\n</table>\n<form name="form1" method="get" action="qcgzOutQueryAction.do"></form>')


def sf_search(req):
    new_session(req)
    return page('<form action="result_c2.jsp">运单号 <input type="text" name="tracklist"> '
                '验证码 <input type="text" name="checkimg"> <img src="getCheckImg"></form>')


def sf(req):
    waybill = req.query.get("tracklist")
    bill = DATA["SF"].get(waybill)
    if bill is None or not checked(req, req.query.get("checkimg")):
        return None
    return page(
        '<table>\n<tr><td colspan="3"><a href="#{0}">{0}</a></td></tr>\n'
        '<tr><td class="bg_new">{1}</td><td class="bg_new">{2}</td><td class="bg_new">{3}</td></tr>\n</table>\n'
        '<table>\n'.format(waybill, *bill["F"])
        + rows(bill["S"], '<tr><td align="left" class="font_c">{0}</td><td align="left" class="font_c">{1}</td></tr>')
        + '\n</table>\n<p>本页创建于顺丰速运</p>')


# (method, host, path) -> (page, charset)
SITES = {
    ("GET", "www.apex100.com", "/postqueryresult.aspx"): (apex, "utf-8"),
    ("POST", "www.apex100.com", "/postqueryresult.aspx"): (apex, "utf-8"),
    ("POST", "222.73.237.73", "/Express_WEBSite/cha.asp"): (cces, "gb2312"),
    ("GET", "www.cre.cn", "/creweb/Fhwcxselect.jsp"): (cre, "gb2312"),
    ("POST", "61.145.121.47", "/custSearch.jsp"): (cyexp, "gb2312"),
    ("GET", "cndxp.apac.fedex.com", "/app/track"): (fedex, "utf-8"),
    ("GET", "www.htky365.com", "/track.do"): (htky, "gb2312"),
    ("GET", "203.0.113.10:8080", "/sto/index.jsp"): (sto, "gb2312"),
    ("POST", "61.172.202.149:800", "/webquery/index.asp"): (ttkdex, "gb2312"),
    ("GET", "www.zto.cn", "/bill.asp"): (zto, "gb2312"),
    ("GET", "www.ems.com.cn", "/qcgzOutQueryAction.do"): (ems, "gb2312"),
    ("GET", "www.ems.com.cn", "/servlet/ImageCaptchaServlet"): (captcha, "gb2312"),
    ("GET", "embed.sf-express.com", "/sfwebc2_ch/track.jsp"): (sf_search, "gb2312"),
    ("GET", "embed.sf-express.com", "/sfwebc2_ch/getCheckImg"): (captcha, "gb2312"),
    ("GET", "embed.sf-express.com", "/sfwebc2_ch/result_c2.jsp"): (sf, "gb2312"),
}


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self):
        # As a proxy the path is the whole URL; asked directly, the host comes from the Host header.
        url = urllib.parse.urlsplit(self.path)
        host = url.netloc or self.headers.get("Host", "")
        site = SITES.get((self.command, host, url.path))
        if site is None:
            self.send_error(404)
            return
        length = int(self.headers.get("Content-Length") or 0)
        self.query = dict(urllib.parse.parse_qsl(url.query))
        self.form = dict(urllib.parse.parse_qsl(self.rfile.read(length).decode("ascii")))
        self.out_headers = []
        handler, charset = site
        body = handler(self)
        if body is None:
            body = NO_RESULT
        if isinstance(body, str):
            body, content_type = body.encode(charset), "text/html; charset=" + charset
        else:
            content_type = self.content_type
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in self.out_headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = answer


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("courier stand-in sites on http://127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
