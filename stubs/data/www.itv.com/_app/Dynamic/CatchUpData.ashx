<div class="listing"><table>
<tbody>
<tr><td class="t_title"><img src="http://www.itv.com/img/150x113/Coronation-Street.jpg" /><a href="http://www.itv.com/ITVPlayer/Video/default.html?ViewType=5&amp;Filter=31001">Coronation Street</a><span class="blurb">Roy opens the cafe early.</span></td><td class="t_lastbroadcast">7:30pm<br>10 December 2026</td><td class="t_channel">ITV1</td></tr>
<tr><td class="t_title"><img src="http://www.itv.com/img/150x113/Emmerdale.jpg" /><a href="http://www.itv.com/ITVPlayer/Video/default.html?ViewType=5&amp;Filter=31002">Emmerdale</a><span class="blurb">A storm hits the village.</span></td><td class="t_lastbroadcast">7:00pm<br>11 December 2026</td><td class="t_channel">ITV1</td></tr>
</tbody>
</table></div>
