// Reads the page's query: query('title') gives the decoded value of title.
function query(name) {
    var pairs = window.location.search.substring(1).split('&');
    for (var i = 0; i < pairs.length; i++) {
        var pair = pairs[i].split('=');
        if (pair[0] == name) {
            return decodeURIComponent(pairs[i].substring(name.length + 1).replace(/\+/g, ' '));
        }
    }
    return '';
}

function showPlayer(url) {
    document.getElementById('title').appendChild(document.createTextNode(query('title')));
    document.getElementById('episode').appendChild(document.createTextNode(query('episode')));
    document.getElementById('player').src = url;
}
