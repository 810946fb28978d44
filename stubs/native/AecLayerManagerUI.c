/* Stand-in for AecLayerManagerUI.arx, the host product's native UI module, whose dialogs cannot
   be had here. It exports what the extension imports; each dialog prints one line and does its
   plain effect. Layers and filters are the native blocks of the host stand-in. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int ( *Editor )( void* filter );
typedef void* ( *GetFilter )( void );
typedef void ( *Notify )( void );
typedef void ( *HandOn )( void* object );

/* Laid out as the host stand-in's blocks: kind, editor function or zero, UTF-16 name. */
typedef struct { int kind; Editor editor; uint16_t name[]; } Object;
enum { LAYER = 1, FILTER = 2 };

static const struct { const char* name; uint16_t separator; } standards[] = { { "AIA", '-' }, { "BS1192", '_' } };
enum { STANDARDS = sizeof( standards ) / sizeof( standards[0] ) };

static struct Assignment { void* layer; int standard; }* assigned;
static int assignedCount, made;

static Notify reloadLayerList, reloadFilters;
static HandOn newLayer, setFilter;
static GetFilter currentFilter, rootFilter;
static Editor editor;

#define SAY( ... ) ( printf( __VA_ARGS__ ), putchar( '\n' ), fflush( stdout ) )

void SetReloadLayerListCallback( Notify callback ) { reloadLayerList = callback; }
void SetReloadFiltersCallback( Notify callback ) { reloadFilters = callback; }
void SetNewLayerCallback( HandOn callback ) { newLayer = callback; }
void SetFilterCallback( HandOn callback ) { setFilter = callback; }
void SetCurrentFilterCallback( GetFilter callback ) { currentFilter = callback; }
void SetRootFilterCallback( GetFilter callback ) { rootFilter = callback; }

void* SetEditorCallback( Editor callback )
{
    Editor previous = editor;
    editor = callback;
    return ( void* )previous;
}

/* A BSTR: the text's length in bytes, then the UTF-16 text, from malloc. */
static uint16_t* newBstr( size_t length )
{
    uint32_t* block = malloc( 4 + 2 * length + 2 );
    uint16_t* text = ( uint16_t* )( block + 1 );
    *block = ( uint32_t )( 2 * length );
    text[length] = 0;
    return text;
}

static uint16_t* bstr( const char* ascii )
{
    size_t length = strlen( ascii );
    uint16_t* text = newBstr( length );
    for( size_t i = 0; i < length; i++ )
        text[i] = ( unsigned char )ascii[i];
    return text;
}

/* For printing: characters past ASCII print as '?'. */
static const char* narrow( const uint16_t* text, char* buffer, size_t size )
{
    size_t i = 0;
    for( ; text[i] && i + 1 < size; i++ )
        buffer[i] = text[i] < 128 ? ( char )text[i] : '?';
    buffer[i] = 0;
    return buffer;
}

static int standardNamed( const uint16_t* name )
{
    for( int s = 0; s < STANDARDS; s++ )
    {
        size_t i = 0;
        while( standards[s].name[i] && name[i] == ( unsigned char )standards[s].name[i] )
            i++;
        if( !standards[s].name[i] && !name[i] )
            return s;
    }
    return -1;
}

static int standardOf( void* layer )
{
    for( int i = 0; i < assignedCount; i++ )
        if( assigned[i].layer == layer )
            return assigned[i].standard;
    return -1;
}

static void assign( void* layer, int standard )
{
    int i = 0;
    while( i < assignedCount && assigned[i].layer != layer )
        i++;
    if( i == assignedCount )
        assigned = realloc( assigned, ++assignedCount * sizeof( *assigned ) );
    assigned[i].layer = layer;
    assigned[i].standard = standard;
}

/* The editor function of the filters made here. */
static int editFilter( void* filter )
{
    return editor ? editor( filter ) : 1;
}

static Object* make( int kind, const char* name )
{
    size_t length = strlen( name );
    Object* object = malloc( sizeof( Object ) + 2 * ( length + 1 ) );
    object->kind = kind;
    object->editor = kind == FILTER ? editFilter : NULL;
    for( size_t i = 0; i <= length; i++ )
        object->name[i] = ( unsigned char )name[i];
    return object;
}

int getNumberOfLayerStandards( void )
{
    return STANDARDS;
}

uint16_t* getLayerStandardName( int index )
{
    if( index >= 0 && index < STANDARDS )
        return bstr( standards[index].name );
    SAY( "getLayerStandardName: no standard at index %d", index );
    return NULL;
}

void setLayerStandardName( void* layer, const uint16_t* standardName )
{
    assign( layer, standardNamed( standardName ) );
    if( reloadLayerList )
        reloadLayerList();
}

uint16_t* getStandardNameOfLayer( void* layer )
{
    int standard = standardOf( layer );
    return bstr( standard < 0 ? "" : standards[standard].name );
}

/* 1 when the name is at least two non-empty fields split at the standard's separator. */
int isLayerNameStandard( Object* layer, const uint16_t* standardName )
{
    int standard = standardNamed( standardName ), fields = 1, fieldLength = 0;
    if( standard < 0 )
        return 0;
    for( const uint16_t* c = layer->name; *c; c++ )
    {
        if( *c != standards[standard].separator )
            fieldLength++;
        else if( fieldLength == 0 )
            return 0;
        else
        {
            fields++;
            fieldLength = 0;
        }
    }
    return fields >= 2 && fieldLength > 0;
}

/* The name's fields joined by spaces, or empty for a layer without a standard. */
uint16_t* getLayerDecription( Object* layer )
{
    int standard = standardOf( layer );
    size_t length = 0;
    uint16_t* text;
    if( standard < 0 )
        return bstr( "" );
    while( layer->name[length] )
        length++;
    text = newBstr( length );
    for( size_t i = 0; i < length; i++ )
        text[i] = layer->name[i] == standards[standard].separator ? ' ' : layer->name[i];
    return text;
}

void layerCreateDlg( void )
{
    char name[32];
    Object* layer;
    sprintf( name, "A-New-%d", ++made );
    layer = make( LAYER, name );
    assign( layer, 0 );
    SAY( "layerCreateDlg: created layer %s (%s)", name, standards[0].name );
    if( newLayer )
        newLayer( layer );
}

void loadFilterTreeDlg( void )
{
    char name[32];
    sprintf( name, "Loaded Filter %d", ++made );
    SAY( "loadFilterTreeDlg: loaded %s", name );
    if( setFilter )
        setFilter( make( FILTER, name ) );
    if( reloadFilters )
        reloadFilters();
}

void saveFilterTreeDlg( void )
{
    Object* root = rootFilter ? rootFilter() : NULL;
    char buffer[256];
    SAY( "saveFilterTreeDlg: saved the filter tree of %s", root ? narrow( root->name, buffer, sizeof( buffer ) ) : "(none)" );
}

void* newStdLayerFilterProperties( void )
{
    Object* current = currentFilter ? currentFilter() : NULL;
    char name[32], buffer[256];
    sprintf( name, "Standard Filter %d", ++made );
    SAY( "newStdLayerFilterProperties: created %s under %s", name,
        current ? narrow( current->name, buffer, sizeof( buffer ) ) : "(none)" );
    return make( FILTER, name );
}

void* createNestedChildren( Object* filter )
{
    char buffer[256];
    SAY( "createNestedChildren: %s", narrow( filter->name, buffer, sizeof( buffer ) ) );
    return filter;
}

void* stdLayerFilterProperties( Object* filter )
{
    char buffer[256];
    if( !filter || filter->kind != FILTER )
        return NULL;
    SAY( "stdLayerFilterProperties: %s", narrow( filter->name, buffer, sizeof( buffer ) ) );
    return filter;
}

void standardLayerSelectDlg( void ) { SAY( "standardLayerSelectDlg: layer standards shown" ); }
void layerKeyStyleDlg( void ) { SAY( "layerKeyStyleDlg: layer key styles shown" ); }
void layerKeyOverridesDlg( void ) { SAY( "layerKeyOverridesDlg: layer key overrides shown" ); }
