// The portal stand-in's pages (see server.py): ZK-like widgets with the class names and id
// suffixes that the program relies on. Ids are new on every page load, as ZK's are. Opening,
// finalizing, selling and printing act once, however many clicks arrive.
var stem = Math.random().toString(36).slice(2, 6), seq = 0;

function nid(suffix) {
    return stem + (seq++).toString(36) + (suffix || '');
}

function post(url, data) {
    return $.ajax({url: url, type: 'POST', data: JSON.stringify(data), contentType: 'application/json',
                   dataType: 'json', async: false}).responseJSON || {error: 'Σφάλμα επικοινωνίας.'};
}

function button(text, click) {
    return $('<button>', {id: nid(), text: text}).on('click', click);
}

function input(placeholder) {
    return $('<input>', {id: nid(), type: 'text', placeholder: placeholder});
}

// A label and its field: three levels above the label is the row that holds the field.
function field(label, control) {
    return $('<div class="z-row">').append(
        $('<div>').append($('<div>').append($('<span>', {id: nid(), text: label}))),
        $('<div>').append(control));
}

function shown(element) {
    return element && element.is(':visible');
}

function win(title) {
    var id = nid();
    var w = $('<div class="z-window">').append(
        $('<div>', {id: id + '-cap', 'class': 'z-window-header', text: title}),
        $('<div>', {id: id + '-cave', 'class': 'z-window-content'}));
    $('body').append(w);
    return w;
}

function msgbox(text, ok) {
    var box = $('<div class="z-messagebox">').append($('<span>', {id: nid(), text: text}),
        button('OK', function () { box.remove(); if (ok) ok(); }).addClass('z-messagebox-button'));
    $('body').append(box);
}

// A popup hides when it closes, as ZK's do; a new one first clears the hidden ones.
function popup() {
    $('.z-popup:hidden').remove();
    var p = $('<div class="z-popup">').append($('<div class="z-popup-content">'));
    $('body').append(p);
    return p;
}

// Home page: the terms popup, the login and, once logged in, the prescribing tile.
function home() {
    $('#terms span span').on('click', function () { $('#terms').remove(); });
    $('#login fieldset td div').on('click', function () {
        var user = $('input[type=text]').first().val(), r = post('/api/login', {
            user: user, password: $('input[type=password]').first().val()});
        if (r.error) return alert(r.error);
        if (!$('#button').length) $('body').append(document.getElementById('panel').content.cloneNode(true));
        $('#button span span').on('click', function () {
            location.href = '/prescriber/?u=' + encodeURIComponent(user);
        });
    });
}

// A combobox: input X-real, button X-btn, and its list X-pp of the entries that contain
// the input's text. The button opens the list, never closes it; picking an entry hides it.
function combo(entries, header) {
    var id = nid();
    var box = input('').attr('id', id + '-real');
    var btn = $('<a>', {id: id + '-btn', href: 'javascript:;', 'class': 'z-combobox-btn', text: '▼'});
    btn.on('click', function () {
        if ($('#' + id + '-pp:visible').length) return;
        $('#' + id + '-pp').remove();
        var text = box.val().trim().toLowerCase(), rows = $('<tbody>');
        if (header) rows.append($('<tr>').append($('<th>').text(header)));
        $.each(entries, function (i, entry) {
            if (entry.toLowerCase().indexOf(text) < 0) return;
            rows.append($('<tr>').append($('<td>').append($('<div>', {id: nid(), text: entry}))).on('click', function () {
                box.val(entry);
                $('#' + id + '-pp').hide();
            }));
        });
        $('body').append($('<div>', {id: id + '-pp', 'class': 'z-combobox-pp'}).append($('<table>').append(rows)));
    });
    return $('<span class="z-combobox">').append(box, btn);
}

var LINE = ['Περιφερειακή ενότητα *', 'Δήμος *', 'Έκταση/Κιλά', 'Καλλιέργεια *', 'Αιτία *', 'Δραστική Ουσία *',
            'Σκεύασμα *', 'Ποσότητα *', 'Περ/νο Συσκευασίας*', 'Μονάδα Μέτρησης *', 'Χρήση από τον Ιδιο',
            'Επιλογη Χρήστη', 'Ποσότητα ψεκαστικού διαλύματος', 'Αριθμός εφαρμογών', 'Δοσολογία',
            'Μεσοδιάστημα Ψεκασμών', 'Διάστημα αναμονής προ συγκομιδής', 'Συνδυασμός με άλλα γεωργικά φάρμακα',
            'Στάδιο Εφαρμογής', 'Λοιπές Οδηγίες'];

function lineDialog(draft) {
    var w = win('Γραμμή Συνταγής'), body = w.find('.z-window-content');
    $.each(LINE, function (i, label) {
        var control = label === 'Καλλιέργεια *' ? combo(DATA.crops)
            : label === 'Δραστική Ουσία *' ? combo(DATA.substances, 'Δραστική Ουσία')
            : label === 'Χρήση από τον Ιδιο' ? $('<input>', {id: nid(), type: 'radio'})
            : i >= 12 ? $('<textarea>', {id: nid()}) : input('');
        body.append(field(label, control));
    });
    body.append(button('Αποθήκευση', function () {
        var line = {};
        body.find('.z-row').each(function () {
            var control = $(this).find('input, textarea').first();
            line[$(this).find('span').first().text()] = control.is(':radio') ? control.prop('checked') : control.val();
        });
        draft.lines.push(line);
        w.remove();
    }), button('Ακύρωση', function () { w.remove(); }));
    return w;
}

function customerWindow() {
    var w = win('Διαμόρφωση Στοιχείων Πελάτη'), body = w.find('.z-window-content');
    var afm = input('Καταχωρήστε ΑΦΜ Πελάτη'), last = input('Καταχωρήστε Επώνυμο Πελάτη'),
        first = input('Καταχωρήστε Όνομα Πελάτη'), why = $('<span>', {id: nid(), 'class': 'z-error'});
    body.append(field('ΑΦΜ', afm), field('Επώνυμο', last), field('Όνομα', first), why,
        button('Αποθήκευση', function () {
            var r = post('/api/customers', {afm: afm.val(), last: last.val(), first: first.val()});
            if (r.error) why.text(r.error); else w.remove();
        }), button('Ακύρωση', function () { w.remove(); }));
    return w;
}

// Sends the prescription once: with a sale, as sold with its invoice. A refusal shows why.
function submit(draft, sale) {
    if (draft.number || $('.z-messagebox').length) return false;
    var r = post('/api/prescriptions', {draft: draft.id, customer: draft.customer.val(), date: draft.date.val(),
                                        comments: draft.comments.val(), lines: draft.lines, sale: sale});
    if (r.error) {
        msgbox(r.error);
        return false;
    }
    draft.number = r.prescription.number;
    row(r.prescription, true);
    return true;
}

function prescriptionWindow() {
    var w = win('Επεξεργασίας Συνταγής'), body = w.find('.z-window-content'), lines = null, customer = null, sale = null;
    var draft = {id: nid('-draft'), lines: [], customer: input(''), date: input(''), comments: $('<textarea>', {id: nid()})};
    draft.customer.on('change', function () {
        var found = $.ajax({url: '/api/customer', data: {afm: this.value}, dataType: 'json', async: false}).responseJSON;
        if (found && found.text) this.value = found.text;
    });
    body.append(field('Πελάτης', draft.customer),
        button('Προσθήκη Πελάτη', function () { if (!shown(customer)) customer = customerWindow(); }),
        field('Ημερομηνία Συνταγής', draft.date), field('Σχόλια', draft.comments),
        button('Προσθήκη Νέας Γραμμής', function () { if (!shown(lines)) lines = lineDialog(draft); }),
        button('Προσωρινή Αποθήκευση'),
        button('Οριστικοποίηση', function () {
            if (submit(draft, null)) msgbox('Η συνταγή ' + draft.number + ' οριστικοποιήθηκε.', function () { w.remove(); });
        }),
        button('Άμεση Πώληση', function () {
            if (draft.number || shown(sale)) return;
            sale = popup();
            sale.find('.z-popup-content').append(field('Αριθμός Παραστατικού', input('')),
                field('Ημερομηνία Παραστατικού', input('')),
                button('Επιβεβαίωση', function () {
                    if (!shown(sale)) return;
                    var invoice = sale.find('input');
                    var sold = submit(draft, {number: invoice.eq(0).val(), date: invoice.eq(1).val()});
                    sale.hide();
                    if (sold) w.remove();
                }), button('Ακύρωση', function () { sale.hide(); }));
        }),
        button('Ακύρωση', function () { w.remove(); }));
    return w;
}

// One list row: the number in the first cell, "Ενέργειες" four levels below the row.
function row(p, top) {
    var actions = button('Ενέργειες', function () {
        if ($('.z-menupopup').length) return;
        var menu = $('<div class="z-menupopup">');
        menu.append($('<ul class="z-menupopup-content">').append(
            $('<li>', {id: nid(), text: 'Προβολή'}).on('click', function () { menu.remove(); }),
            $('<li>', {id: nid(), text: 'Εκτύπωση'}).on('click', function () {
                menu.remove();
                if ($('.z-popup-content:visible').length) return;
                var print = popup();
                print.find('.z-popup-content').append($('<span>', {id: nid(), text: 'Εκτύπωση συνταγής ' + p.number}),
                    button('Εκτύπωση', function () {
                        if (!shown(print)) return;
                        post('/api/print', {number: p.number});
                        print.hide();
                    }), button('Κλείσιμο', function () { print.hide(); }));
            })));
        $('body').append(menu);
    });
    var tr = $('<tr>').append($('<td>').append($('<div>', {id: nid(), text: p.number})),
        $('<td>').append($('<div>', {text: p.customer})), $('<td>').append($('<div>', {text: p.date})),
        $('<td>').append($('<div>', {text: p.sold ? 'Πώληση' : 'Οριστική'})),
        $('<td>').append($('<div>').append($('<div>').append(actions))));
    if (top) $('#list tbody').prepend(tr); else $('#list tbody').append(tr);
}

function prescriber() {
    var editor = null;
    $('body').prepend($('<div id="list">').append(
        button('Δημιουργία', function () { if (!shown(editor)) editor = prescriptionWindow(); }),
        $('<table>').append($('<tbody>'))));
    $.each(DATA.rows, function (i, p) { row(p); });
}
