// Pages MySitePhoto's gallery one row at a time. The rows are divs laid over each other, each with
// the id "DropHitgallery" + n; the previous and next buttons show the row before or after the one
// shown, and the first call shows the first row.
var galleryRowShown = {};

function galleryRows(n) {
    var rows = [];
    var divs = document.getElementsByTagName("div");
    for (var i = 0; i < divs.length; i++) {
        if (divs[i].id == "DropHitgallery" + n)
            rows.push(divs[i]);
    }
    return rows;
}

function showGalleryRow(n, step) {
    var rows = galleryRows(n);
    if (rows.length == 0)
        return;
    var shown = galleryRowShown[n] === undefined ? 0 : galleryRowShown[n] + step;
    shown = Math.max(0, Math.min(rows.length - 1, shown));
    for (var i = 0; i < rows.length; i++)
        rows[i].style.visibility = (i == shown) ? "visible" : "hidden";
    galleryRowShown[n] = shown;
}

function DirectLeftgallery(n) {
    showGalleryRow(n, -1);
}

function DirectRightgallery(n) {
    showGalleryRow(n, 1);
}
