/*
 * Builds the two browser pages DorviVex serves, each returned as one complete HTML document with
 * its styles and script inlined, and the same text on every call. Both pages open a WebSocket to
 * /ws on the host that served them. Each one reconnects 1.5 seconds after the socket closes and
 * silently ignores messages that are not valid JSON. The display page stores each state message
 * and redraws itself every 500 ms. The remote sends plain text commands (next, prev, blank, again,
 * goto:i) and redraws from the idx and blank values in each message.
 */
namespace DorviVex.Mac;

/// <summary>
/// The pages DorviVex serves to browsers: a full-screen message page for
/// screens and LED panels, and the phone's teleprompter remote.
/// </summary>
public static class CallboardPages
{
    /// <summary>
    /// Returns the display page. The zone query value labels the screen and is sent on connect
    /// together with the window size, devicePixelRatio and screen size. Each message replaces the
    /// whole state, and a reload flag reloads the page instead. render substitutes tokens such as
    /// {heure}, {durée}, {fin}, {scène} and {suivante}, and strips {alerte}, which turns the box
    /// red. buildInto then fills the text through textContent only. When a layout is present,
    /// pixels are mapped through the page size: with fw 1920 and a 960-pixel-wide window, sx is
    /// 0.5, so x 200 becomes 100px. fit then binary-searches the font size between 4 and the zone
    /// height, skipping the search while the size and markup are unchanged. Empty text dims the
    /// page.
    /// </summary>
    public static string Page() => """
<!doctype html><html lang="fr"><head>
<meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>DorviVex — Afficheur</title><style>
 *{box-sizing:border-box;margin:0}html,body{height:100%}
 body{background:#0a0a0c;color:#f0f0f4;font-family:'Segoe UI',system-ui,sans-serif;overflow:hidden}
 #box{position:fixed;left:0;top:0;width:100%;height:100%;display:flex;flex-direction:column;overflow:hidden;background:#0a0a0c}
 #msg{flex:1;display:flex;align-items:center;justify-content:center;padding:4vh 5vw;overflow:hidden;min-height:0}
 #txt{text-align:center;font-weight:600;line-height:1.25;white-space:pre-wrap;
   font-size:8vh;word-break:break-word;max-width:100%}
 #bar{display:flex;justify-content:space-between;align-items:center;padding:1.4vh 2.4vw;
   background:#141418;border-top:1px solid #26262c;font-size:3.4vh;color:#c8c8d2;white-space:nowrap}
 #clock{font-variant-numeric:tabular-nums;font-weight:700}
 #zone{color:#7a7a86;font-size:2.6vh}
 #dur{color:#9aa0b5;font-variant-numeric:tabular-nums}
 .off #txt{opacity:.25}
 body.alert #box{background:#6e1414}
 /* a fitted zone (LED panel): black around it, text as large as the zone allows */
 body.fit{background:#000}
 body.fit #box{background:#000}
 body.fit #txt{font-weight:700;line-height:1.1;word-break:normal;overflow-wrap:normal;font-size:10px}
 body.fit #bar{border-top:0;background:#000;padding:0 2px}
 body.nobar #bar{display:none}
 #pat{position:absolute;inset:0;display:none;pointer-events:none;border:1px solid #ff2020}
 #pat svg{position:absolute;inset:0;width:100%;height:100%}
 #patlbl{position:absolute;left:0;right:0;top:50%;transform:translateY(-50%);text-align:center;
   color:#fff;font-weight:700;font-family:sans-serif;text-shadow:0 0 3px #000}
 body.pattern{background:#123}
 body.pattern #pat{display:block}
 body.pattern #msg,body.pattern #bar{visibility:hidden}
</style></head><body class="off">
<div id="box"><div id="msg"><div id="txt"></div></div>
<div id="bar"><span id="zone"></span><span id="dur"></span><span id="clock"></span></div>
<div id="pat"><svg viewBox="0 0 100 100" preserveAspectRatio="none"><line x1="0" y1="0" x2="100" y2="100" stroke="#ff2020" stroke-width="1" vector-effect="non-scaling-stroke"/><line x1="100" y1="0" x2="0" y2="100" stroke="#ff2020" stroke-width="1" vector-effect="non-scaling-stroke"/></svg><div id="patlbl"></div></div></div>
<script>
var qs=new URLSearchParams(location.search),zone=qs.get('zone')||'';
document.getElementById('zone').textContent=zone?('● '+zone):'';
var st={msg:'',scene:'',next:'',startMs:0,endMs:0,lay:null,pattern:false},ws=null,fitKey='';
var COLORS={rouge:'#ff5a5a',vert:'#5ad18a',jaune:'#f2d64b',orange:'#ff9f45',bleu:'#6fa8ff',cyan:'#5fe0e0',blanc:'#f0f0f4',gris:'#9aa0b5'};
var COLORRE=/(\{(?:rouge|vert|jaune|orange|bleu|cyan|blanc|gris|petit|normal|#[0-9a-f]{6})\})/gi;
var SIZES={petit:'0.65em',normal:''};
function two(n){return(n<10?'0':'')+n}
function hms(ms){if(ms<0)ms=0;var s=Math.floor(ms/1000);var h=Math.floor(s/3600),m=Math.floor(s%3600/60);s=s%60;
  return h+':'+two(m)+':'+two(s)}
function clock(d){return two(d.getHours())+':'+two(d.getMinutes())+':'+two(d.getSeconds())}
// Build the message as safe DOM: color tokens ({rouge}…, or {#rrggbb} from
// the teleprompter's speaker colours) tint the text after
// them; {petit}/{normal} start a block of that size, with its own line spacing
// (the rehearsal's cue above the reader's line, on a small LED panel every
// pixel row counts); text nodes under white-space:pre-wrap keep the author's
// line breaks.
function buildInto(el,text){
  el.textContent='';
  var cur=null,box=el;
  text.split(COLORRE).forEach(function(p){
    if(!p) return;
    var m=/^\{([a-z]+|#[0-9a-f]{6})\}$/i.exec(p);
    if(m && m[1].charAt(0)==='#'){ cur=m[1]; return; }
    if(m && COLORS[m[1].toLowerCase()]){ cur=COLORS[m[1].toLowerCase()]; return; }
    if(m && SIZES.hasOwnProperty(m[1].toLowerCase())){
      var size=SIZES[m[1].toLowerCase()];
      box=document.createElement('div');
      if(size){box.style.fontSize=size;box.style.marginBottom='0.3em';box.style.fontWeight='600'}
      el.appendChild(box);
      return;
    }
    var sp=document.createElement('span');
    if(cur) sp.style.color=cur;
    sp.textContent=p;
    box.appendChild(sp);
  });
}
// Place the box on the part of the picture the LED panel really shows. The
// layout is in pixels of the HDMI frame (fw x fh); the browser may render at
// another scale (TV dongles often use 2 device pixels per CSS pixel), so it is
// mapped through the page size, not devicePixelRatio.
function place(){
  var L=st.lay,b=document.getElementById('box'),cls=[];
  if(!L){b.style.cssText='';return cls}
  var W=innerWidth,H=innerHeight;
  var sx=L.fw>0?W/L.fw:1,sy=L.fh>0?H/L.fh:(L.fw>0?sx:1);
  var x=L.x*sx,y=L.y*sy,w=L.w>0?L.w*sx:W-x,h=L.h>0?L.h*sy:H-y;
  b.style.left=x+'px';b.style.top=y+'px';b.style.width=Math.max(1,w)+'px';b.style.height=Math.max(1,h)+'px';
  b.style.transform=L.mirror?'scaleX(-1)':'';
  var pad=Math.max(1,Math.round(Math.min(w,h)*0.03));
  document.getElementById('msg').style.padding=pad+'px';
  var bar=document.getElementById('bar');
  bar.style.fontSize=Math.max(6,Math.round(h*0.09))+'px';
  document.getElementById('zone').style.fontSize='0.8em';
  var lbl=document.getElementById('patlbl');
  lbl.style.fontSize=Math.max(6,Math.round(Math.min(h*0.22,w*0.12)))+'px';
  lbl.textContent=(L.w>0?L.w:Math.round(w/sx))+'×'+(L.h>0?L.h:Math.round(h/sy));
  cls.push('fit');if(L.nobar)cls.push('nobar');
  return cls;
}
// Largest font size for which the message fits the zone (no word is cut:
// a word wider than the zone makes the text smaller instead).
function fit(){
  var msg=document.getElementById('msg'),t=document.getElementById('txt');
  var cs=getComputedStyle(msg);
  var aw=msg.clientWidth-parseFloat(cs.paddingLeft)-parseFloat(cs.paddingRight);
  var ah=msg.clientHeight-parseFloat(cs.paddingTop)-parseFloat(cs.paddingBottom);
  var key=aw+'x'+ah+'|'+t.innerHTML;
  if(key===fitKey)return;fitKey=key;
  var lo=4,hi=Math.max(4,Math.floor(ah));
  while(lo<hi){var mid=Math.ceil((lo+hi)/2);t.style.fontSize=mid+'px';
    if(t.scrollWidth<=aw+0.5&&t.offsetHeight<=ah+0.5)lo=mid;else hi=mid-1}
  t.style.fontSize=lo+'px';
}
function render(){
  var now=new Date();
  document.getElementById('clock').textContent=clock(now);
  var dur=hms(st.startMs>0?(now.getTime()-st.startMs):0);
  document.getElementById('dur').textContent='durée '+dur;
  var fin=st.endMs>0?(function(){var e=new Date(st.endMs);return two(e.getHours())+':'+two(e.getMinutes())}()):'—';
  var t=st.msg||'';
  t=t.replace(/\{heure\}/g,clock(now)).replace(/\{durée\}/g,dur).replace(/\{duree\}/g,dur)
     .replace(/\{fin\}/g,fin).replace(/\{scène\}/g,st.scene||'').replace(/\{scene\}/g,st.scene||'')
     .replace(/\{suivante\}/g,st.next||'');
  var alert=/\{alerte\}/i.test(t); t=t.replace(/\{alerte\}/gi,'');
  buildInto(document.getElementById('txt'),t);
  var cls=place();
  if(t.trim()==='')cls.push('off');if(alert)cls.push('alert');if(st.pattern)cls.push('pattern');
  document.body.className=cls.join(' ');
  if(st.lay)fit();else{fitKey='';document.getElementById('txt').style.fontSize=''}
}
function connect(){
  // the page's size goes along, for the journal: what the LED panel's sender really gets
  ws=new WebSocket((location.protocol==='https:'?'wss://':'ws://')+location.host+'/ws?zone='+encodeURIComponent(zone)+
    '&taille='+innerWidth+'x'+innerHeight+'&dpr='+devicePixelRatio+'&ecran='+screen.width+'x'+screen.height);
  ws.onmessage=function(e){try{var d=JSON.parse(e.data);if(d.reload){location.reload();return}st.msg=d.msg;st.scene=d.scene;st.next=d.next;
    st.startMs=d.startMs;st.endMs=d.endMs;st.lay=d.lay||null;st.pattern=!!d.pattern;fitKey='';render()}catch(x){}};
  ws.onclose=function(){setTimeout(connect,1500)};
  ws.onerror=function(){try{ws.close()}catch(x){}};
}
addEventListener('resize',function(){fitKey='';render()});
connect();setInterval(render,500);render();
</script></body></html>
""";

    /// <summary>
    /// Returns the phone remote. A 'script' message rebuilds the list from its pages: s starts a
    /// scene heading, q is a cue line, w is the speaker tinted with c, n above 1 adds "(suite)",
    /// and t is the text. Every message sets idx and blank, and scrolls the current item to 30% of
    /// the list height. Tapping an item shows "Afficher ici" for 4 seconds, which sends goto:i;
    /// stopPropagation keeps that tap from re-picking the item. Text size moves in steps of 2
    /// between 12 and 40 and is kept in localStorage, where an out-of-range value is ignored.
    /// Commands are dropped while the socket is not open (readyState 1).
    /// </summary>
    public static string Control() => """
<!doctype html><html lang="fr"><head>
<meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover">
<meta name="theme-color" content="#0e0e12">
<title>DorviVex — Prompteur</title><style>
 *{box-sizing:border-box;margin:0;-webkit-tap-highlight-color:transparent}
 html,body{height:100%}
 body{background:#0e0e12;color:#e8e8ee;font-family:system-ui,'Segoe UI',sans-serif;display:flex;flex-direction:column;overflow:hidden}
 header{display:flex;align-items:center;gap:10px;padding:10px 14px;background:#16161c;border-bottom:1px solid #26262e}
 #title{flex:1;font-weight:600;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
 #pos{font-variant-numeric:tabular-nums;color:#9aa0b5}
 #dot{width:10px;height:10px;border-radius:50%;background:#c33;flex:none}
 #dot.on{background:#3c3}
 .sz{background:#24242c;color:#e8e8ee;border:0;border-radius:6px;padding:6px 10px;font-size:15px}
 #banner{display:none;background:#6e1414;color:#fff;text-align:center;padding:6px;font-size:14px}
 body.off #banner{display:block}
 #list{flex:1;overflow-y:auto;padding:30vh 0 40vh;-webkit-overflow-scrolling:touch}
 .it{position:relative;padding:10px 16px 10px 14px;border-left:4px solid transparent;opacity:.55}
 .it.done{opacity:.35}
 .it.cur{opacity:1;background:#1e2333;border-left-color:#f2d64b}
 .it.next{opacity:.9}
 .w{font-weight:700;font-size:.8em;letter-spacing:.03em}
 .t{line-height:1.35}
 .sc{padding:14px 16px 4px;color:#9aa0b5;font-size:.8em;text-transform:uppercase;letter-spacing:.06em}
 .go{display:none;position:absolute;right:10px;top:50%;transform:translateY(-50%);background:#f2d64b;color:#111;
   border:0;border-radius:8px;padding:10px 14px;font-weight:700;font-size:15px}
 .it.pick .go{display:block}
 footer{display:flex;gap:10px;padding:10px 12px calc(10px + env(safe-area-inset-bottom));background:#16161c;border-top:1px solid #26262e}
 footer button{border:0;border-radius:12px;font-size:20px;font-weight:700;color:#fff;padding:18px 0}
 #prev{flex:1;background:#2c2c36}
 #blank{flex:1;background:#2c2c36;font-size:16px}
 body.blank #blank{background:#8a1c1c}
 #next{flex:2.4;background:#2f6d3a;font-size:22px}
 #again{display:none;flex:1;background:#2c3f6d;font-size:16px}
 body.rehearse #again{display:block}
 .q{font-size:.8em;color:#9aa0b5;margin-bottom:4px;line-height:1.3}
 #empty{display:none;padding:40px 20px;text-align:center;color:#9aa0b5}
 body.none #empty{display:block}
 body.none footer{opacity:.4;pointer-events:none}
</style></head><body class="off">
<header><span id="dot"></span><span id="title">Prompteur</span><span id="pos"></span>
<button class="sz" id="smaller" aria-label="Texte plus petit">A−</button><button class="sz" id="bigger" aria-label="Texte plus grand">A+</button></header>
<div id="banner">Liaison perdue avec DorviVex — reconnexion…</div>
<div id="empty">Aucun texte de prompteur dans ce show.<br>Dans DorviVex : Fichier → Prompteur… → Importer un texte.</div>
<div id="list"></div>
<footer><button id="prev">◀</button><button id="blank">NOIR</button><button id="again">REDIRE</button><button id="next">SUIVANT ▶</button></footer>
<script>
var ws=null,pages=[],idx=0,blank=false,pickTimer=0,size=18;
try{var v=parseInt(localStorage.getItem('dsPrompterSize'),10);if(v>=12&&v<=40)size=v}catch(e){}
function $(id){return document.getElementById(id)}
function applySize(){$('list').style.fontSize=size+'px';try{localStorage.setItem('dsPrompterSize',size)}catch(e){}}
function send(c){if(ws&&ws.readyState===1)ws.send(c)}
function build(){
  var L=$('list');L.textContent='';
  pages.forEach(function(p,i){
    if(p.s){var h=document.createElement('div');h.className='sc';h.textContent='# '+p.s;L.appendChild(h)}
    var d=document.createElement('div');d.className='it';d.id='p'+i;
    if(p.q){var q=document.createElement('div');q.className='q';var qw=document.createElement('b');qw.style.color=p.q.c;
      qw.textContent=p.q.w+' ';q.appendChild(qw);q.appendChild(document.createTextNode(p.q.t));d.appendChild(q)}
    if(p.w){var w=document.createElement('div');w.className='w';w.style.color=p.c;
      w.textContent=p.w+(p.n>1?' (suite)':'');d.appendChild(w)}
    var t=document.createElement('div');t.className='t';t.textContent=p.t;d.appendChild(t);
    var g=document.createElement('button');g.className='go';g.textContent='Afficher ici';
    g.onclick=function(e){e.stopPropagation();send('goto:'+i);unpick()};d.appendChild(g);
    d.onclick=function(){pick(d)};
    L.appendChild(d);
  });
  document.body.classList.toggle('none',pages.length===0);
}
function pick(d){unpick();d.classList.add('pick');pickTimer=setTimeout(unpick,4000)}
function unpick(){clearTimeout(pickTimer);var x=document.querySelector('.it.pick');if(x)x.classList.remove('pick')}
function mark(scroll){
  var prev=document.querySelectorAll('.it.cur,.it.next,.it.done');
  for(var k=0;k<prev.length;k++)prev[k].classList.remove('cur','next','done');
  for(var i=0;i<pages.length;i++){var e=$('p'+i);if(!e)continue;
    if(i<idx)e.classList.add('done');else if(i===idx)e.classList.add('cur');else if(i===idx+1)e.classList.add('next')}
  $('pos').textContent=pages.length?(idx+1)+' / '+pages.length:'';
  document.body.classList.toggle('blank',blank);
  $('blank').textContent=blank?'TEXTE':'NOIR';
  var c=$('p'+idx);
  if(c&&scroll){var L=$('list');L.scrollTo({top:c.offsetTop-L.clientHeight*0.3,behavior:'smooth'})}
}
function connect(){
  ws=new WebSocket((location.protocol==='https:'?'wss://':'ws://')+location.host+'/ws?ctl=prompteur');
  ws.onopen=function(){document.body.classList.remove('off');$('dot').className='on'};
  ws.onmessage=function(e){try{var d=JSON.parse(e.data);
    if(d.type==='script'){pages=d.pages||[];$('title').textContent=d.title||'Prompteur';
      document.body.classList.toggle('rehearse',!!d.rehearse);build()}
    idx=d.idx||0;blank=!!d.blank;mark(true)}catch(x){}};
  ws.onclose=function(){document.body.classList.add('off');$('dot').className='';setTimeout(connect,1500)};
  ws.onerror=function(){try{ws.close()}catch(x){}};
}
$('next').onclick=function(){send('next')};
$('prev').onclick=function(){send('prev')};
$('blank').onclick=function(){send('blank')};
$('again').onclick=function(){send('again')};
$('smaller').onclick=function(){size=Math.max(12,size-2);applySize()};
$('bigger').onclick=function(){size=Math.min(40,size+2);applySize()};
// A Bluetooth presenter paired with the phone sends these keys.
addEventListener('keydown',function(e){
  var k=e.key;
  if(k==='ArrowRight'||k==='ArrowDown'||k==='PageDown'||k===' '||k==='Enter'){send('next');e.preventDefault()}
  else if(k==='ArrowLeft'||k==='ArrowUp'||k==='PageUp'||k==='Backspace'){send('prev');e.preventDefault()}
  else if(k==='b'||k==='B'||k==='.'){send('blank');e.preventDefault()}
  else if(k==='r'||k==='R'){send('again');e.preventDefault()}
});
applySize();connect();
</script></body></html>
""";
}
